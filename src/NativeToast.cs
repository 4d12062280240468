using System;
using System.Runtime.InteropServices;

// A outra parte de NativeToast: o documento XML do WinRT que a fábrica de notificações recebe.
static partial class NativeToast {
    /// <summary>
    /// Windows.Data.Xml.Dom.IXmlDocument. Only passed through to CreateToastNotification, so no
    /// member is declared; the cast from the activated XmlDocument asks COM for this IID.
    /// </summary>
    [ComImport, Guid("F7F3A506-1E87-42D6-BCFB-B8C809FA5494"), InterfaceType(ComInterfaceType.InterfaceIsIInspectable)]
    interface IXmlDocument {
    }
}
