using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;

namespace CalveVel.WinUI
{
    /// <summary>The entry point that the XAML compiler would generate: start WinUI and create the App.</summary>
    public static class Program
    {
        [STAThread]
        private static void Main()
        {
            WinRT.ComWrappersSupport.InitializeComWrappers();
            Application.Start(callback =>
            {
                SynchronizationContext.SetSynchronizationContext(
                    new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
                _ = new App();
            });
        }
    }
}

namespace CalveVel.WinUI.CalveVel_WinUI_XamlTypeInfo
{
    /// <summary>XAML type information for App.xaml, which uses only WinUI's own controls and resources.</summary>
    public sealed class XamlMetaDataProvider : IXamlMetadataProvider
    {
        private readonly XamlControlsXamlMetaDataProvider _controls = new();

        public IXamlType GetXamlType(Type type) => _controls.GetXamlType(type);

        public IXamlType GetXamlType(string fullName) => _controls.GetXamlType(fullName);

        public XmlnsDefinition[] GetXmlnsDefinitions() => _controls.GetXmlnsDefinitions();
    }
}

namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime
{
    /// <summary>Called by the module initializer in UndockedRegFreeWinRT-AutoInitializer.cs.</summary>
    internal static class NativeMethods
    {
        [DllImport("Microsoft.WindowsAppRuntime.dll", ExactSpelling = true)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
