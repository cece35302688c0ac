using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
#pragma warning disable CS0436

namespace WinRT.CalveVel_WinUIGenericHelpers
{
    internal static class GlobalVtableLookup
    {
        [global::System.Runtime.CompilerServices.ModuleInitializer]
        internal static void InitializeGlobalVtableLookup()
        {
            ComWrappersSupport.RegisterTypeComInterfaceEntriesLookup(LookupVtableEntries);
            ComWrappersSupport.RegisterTypeRuntimeClassNameLookup(LookupRuntimeClassName);
        }
        private static ComWrappers.ComInterfaceEntry[] LookupVtableEntries(Type type)
        {
            switch (type.ToString())
            {
                case "System.Collections.Specialized.SingleItemReadOnlyList":
                case "System.Collections.Specialized.ReadOnlyList":
                    return new ComWrappers.ComInterfaceEntry[] { new ComWrappers.ComInterfaceEntry() { IID = ABI.System.Collections.IListMethods.IID, Vtable = ABI.System.Collections.IListMethods.AbiToProjectionVftablePtr }
, new ComWrappers.ComInterfaceEntry() { IID = ABI.System.Collections.IEnumerableMethods.IID, Vtable = ABI.System.Collections.IEnumerableMethods.AbiToProjectionVftablePtr } };
                case "NAudio.CoreAudioApi.AudioClient":
                case "System.Text.Json.JsonDocument":
                    return new ComWrappers.ComInterfaceEntry[] { new ComWrappers.ComInterfaceEntry() { IID = ABI.System.IDisposableMethods.IID, Vtable = ABI.System.IDisposableMethods.AbiToProjectionVftablePtr } };
            }
            return null;
        }
        private static string LookupRuntimeClassName(Type type)
        {
            switch (type.ToString())
            {
                case "System.Collections.Specialized.SingleItemReadOnlyList":
                case "System.Collections.Specialized.ReadOnlyList":
                    return "Microsoft.UI.Xaml.Interop.IBindableVector";
                case "NAudio.CoreAudioApi.AudioClient":
                case "System.Text.Json.JsonDocument":
                    return "Windows.Foundation.IClosable";
            }
            return null;
        }
    }
}
namespace WinRT.CalveVel_WinUIVtableClasses
{
    internal sealed class CalveVel_WinUI_MainWindowWinRTTypeDetails : IWinRTExposedTypeDetails
    {
        public ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new ComWrappers.ComInterfaceEntry[]
            {
                new ComWrappers.ComInterfaceEntry() { IID = ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID, Vtable = ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr }
            };
        }
    }
}
namespace WinRT.CalveVel_WinUIVtableClasses
{
    internal sealed class CalveVel_WinUI_CalveVel_WinUI_XamlTypeInfo_XamlUserTypeWinRTTypeDetails : IWinRTExposedTypeDetails
    {
        public ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new ComWrappers.ComInterfaceEntry[]
            {
                new ComWrappers.ComInterfaceEntry() { IID = ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.IID, Vtable = ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.AbiToProjectionVftablePtr }
            };
        }
    }
}
namespace WinRT.CalveVel_WinUIVtableClasses
{
    internal sealed class CalveVel_WinUI_MainWindow_MainWindow_obj25_BindingsWinRTTypeDetails : IWinRTExposedTypeDetails
    {
        public ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new ComWrappers.ComInterfaceEntry[]
            {
                new ComWrappers.ComInterfaceEntry() { IID = ABI.Microsoft.UI.Xaml.IDataTemplateExtensionMethods.IID, Vtable = ABI.Microsoft.UI.Xaml.IDataTemplateExtensionMethods.AbiToProjectionVftablePtr },
new ComWrappers.ComInterfaceEntry() { IID = ABI.Microsoft.UI.Xaml.Markup.IDataTemplateComponentMethods.IID, Vtable = ABI.Microsoft.UI.Xaml.Markup.IDataTemplateComponentMethods.AbiToProjectionVftablePtr },
new ComWrappers.ComInterfaceEntry() { IID = ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID, Vtable = ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr }
            };
        }
    }
}
namespace WinRT.CalveVel_WinUIVtableClasses
{
    internal sealed class CalveVel_WinUI_AppWinRTTypeDetails : IWinRTExposedTypeDetails
    {
        public ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new ComWrappers.ComInterfaceEntry[]
            {
                new ComWrappers.ComInterfaceEntry() { IID = ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.IID, Vtable = ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.AbiToProjectionVftablePtr },
new ComWrappers.ComInterfaceEntry() { IID = ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID, Vtable = ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr }
            };
        }
    }
}
namespace WinRT.CalveVel_WinUIVtableClasses
{
    internal sealed class CalveVel_WinUI_CalveVel_WinUI_XamlTypeInfo_XamlMemberWinRTTypeDetails : IWinRTExposedTypeDetails
    {
        public ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new ComWrappers.ComInterfaceEntry[]
            {
                new ComWrappers.ComInterfaceEntry() { IID = ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.IID, Vtable = ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.AbiToProjectionVftablePtr }
            };
        }
    }
}
namespace WinRT.CalveVel_WinUIVtableClasses
{
    internal sealed class CalveVel_WinUI_CalveVel_WinUI_XamlTypeInfo_XamlMetaDataProviderWinRTTypeDetails : IWinRTExposedTypeDetails
    {
        public ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new ComWrappers.ComInterfaceEntry[]
            {
                new ComWrappers.ComInterfaceEntry() { IID = ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID, Vtable = ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr }
            };
        }
    }
}
