using System;
using System.Runtime.CompilerServices;
#pragma warning disable CS0436

namespace CalveVel.WinUI
{
    using global::Microsoft.UI.Xaml;
    using global::Microsoft.UI.Xaml.Controls.Primitives;
    using global::Microsoft.UI.Xaml.Data;
    using global::Microsoft.UI.Xaml.Input;
    using global::Microsoft.UI.Xaml.Interop;
    using global::Microsoft.UI.Xaml.Media;
    using global::Microsoft.UI.Xaml.Media.Animation;
    using global::Microsoft.UI.Xaml.Navigation;
    using global::System;
    
    /// <summary>
    /// Exposed to WinRT through IApplicationOverrides and IXamlMetadataProvider, as listed in the
    /// matching type-details class.
    /// </summary>
    [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.IApplicationOverrides")]
    [global::WinRT.WinRTExposedType(typeof(global::WinRT.CalveVel_WinUIVtableClasses.CalveVel_WinUI_AppWinRTTypeDetails))]
    public class App : global::Microsoft.UI.Xaml.Application, global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
    {
        /// <summary>
        /// Initializes the singleton application object.  This is the first line of authored code
        /// executed, and as such is the logical equivalent of main() or WinMain().
        /// </summary>
        public App()
        {
            // Loads App.xaml. The _contentLoaded flag makes repeat calls do nothing.
            InitializeComponent();
        }


        /// <summary>
        /// Invoked when the application is launched.
        /// </summary>
        /// <param name="args">Details about the launch request and process.</param>
        protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            // The log session starts first so every later step, including the path line below,
            // writes into it.
            CalveVel.WinUI.Services.DebugLog.StartSession();
            CalveVel.WinUI.Services.DebugLog.Write("App", "Log: " + CalveVel.WinUI.Services.DebugLog.FilePath);
            // Settings are loaded before the window is created, so they are already in place when
            // MainWindow is constructed.
            CalveVel.WinUI.Services.SettingsStore.Instance.Load();
            // GetForCurrentThread is taken on the launch thread, which is the UI thread.
            // UiDispatcher stays null until this line runs, so nothing may use it earlier.
            UiDispatcher = new CalveVel.WinUI.Services.UiDispatcher(Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());
            _window = new MainWindow();
            _window.Activate();
        }

        public static CalveVel.WinUI.Services.UiDispatcher UiDispatcher { get; private set; } = null!;

        /// <summary>
        /// Initializes the component.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2502")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;

            _contentLoaded = true;

            // Call LoadComponent on ms-appx:///App.xaml
            global::System.Uri resourceLocator = new global::System.Uri("ms-appx:///App.xaml");
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocator);
        }

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2502")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        private global::CalveVel.WinUI.CalveVel_WinUI_XamlTypeInfo.XamlMetaDataProvider _AppProvider
        {
            get
            {
                // Created on the first metadata lookup and reused for all later ones.
                if (__appProvider == null)
                {
                    __appProvider = new global::CalveVel.WinUI.CalveVel_WinUI_XamlTypeInfo.XamlMetaDataProvider();                }
                return __appProvider;
            }
        }

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2502")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(global::System.Type type)
        {
            // All three IXamlMetadataProvider members forward to the same lazily created provider.
            return _AppProvider.GetXamlType(type);
        }

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2502")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(string fullName)
        {
            return _AppProvider.GetXamlType(fullName);
        }

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2502")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        public global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions()
        {
            return _AppProvider.GetXmlnsDefinitions();
        }

        private MainWindow? _window;

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2502")]
        private bool _contentLoaded;

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2502")]
        private global::CalveVel.WinUI.CalveVel_WinUI_XamlTypeInfo.XamlMetaDataProvider? __appProvider;
    }
}
