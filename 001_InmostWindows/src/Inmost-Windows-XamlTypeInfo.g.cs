#pragma warning disable 1591, 1573, 0105, 0162

namespace Inmost_Windows {
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Runtime.InteropServices;
    using global::Windows.UI.Xaml;
    using global::Windows.UI.Xaml.Data;
    using global::Windows.UI.Xaml.Interop;
    using global::Windows.UI.Xaml.Controls;
    using global::Windows.UI.Xaml.Controls.Primitives;
    using global::Windows.UI.Xaml.Automation;
    using global::Windows.UI.Xaml.Automation.Peers;
    using global::Windows.UI.Xaml.Input;
    using global::Windows.UI.Xaml.Media;
    using global::Windows.UI.Xaml.Media.Animation;
    using global::Windows.UI.Xaml.Shapes;
    using global::Windows.UI.Text;
    using global::Windows.Foundation;
    using global::Windows.Foundation.Collections;
    using global::Windows.ApplicationModel.Core;
    using global::System.Reflection;
    namespace Inmost_Windows_XamlTypeInfo {
        internal delegate object Activator();
        internal delegate void AddToCollection(object instance, object item);
        internal delegate void AddToDictionary(object instance, object key, object item);
        internal delegate object BoxInstanceMethod(object instance);
        internal delegate object CreateFromStringMethod(string args);
        internal delegate object Getter(object instance);
        internal delegate void Setter(object instance, object value);
        internal delegate void StaticInitializer();
    }
}

#pragma warning restore 1591, 1573, 0105, 0162
