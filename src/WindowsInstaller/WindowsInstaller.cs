/*
 * COM interface declarations for Windows Installer automation: Installer reads product information
 * and lists the products related to an upgrade code as an enumerable, countable StringList.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace WindowsInstaller
{
  [DefaultMember("Item")]
  [Guid("000C1095-0000-0000-C000-000000000046")]
  [ComImport]
  [InterfaceType(ComInterfaceType.InterfaceIsDual)]
  [TypeIdentifier]
  public interface StringList : IEnumerable
  {
    /// <summary>
    /// DispId -4 is the standard new-enum dispatch ID; the custom marshaler wraps the returned COM
    /// enumerator as an IEnumerator.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
    [DispId(-4)]
    [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
    new IEnumerator GetEnumerator();

    [DispId(1)]
    int Count { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] [DispId(1)] get; }
  }

  [Guid("000C1090-0000-0000-C000-000000000046")]
  [ComImport]
  [InterfaceType(ComInterfaceType.InterfaceIsDual)]
  [TypeIdentifier]
  public interface Installer
  {
    /// <summary>
    /// Used in C# as installer[productCode, attributeName]; IndexerName gives it the metadata name
    /// ProductInfo.
    /// </summary>
    [IndexerName("ProductInfo")]
    [DispId(18)]
    string this[[In, MarshalAs(UnmanagedType.BStr)] string Product, [In, MarshalAs(UnmanagedType.BStr)] string Attribute] { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(18)] [return: MarshalAs(UnmanagedType.BStr)] get; }

    /// <summary>
    /// C# cannot declare a property that takes a parameter, so the COM RelatedProducts property is
    /// declared as its getter method.
    /// </summary>
    [return: MarshalAs(UnmanagedType.Interface)]
    [DispId(40)]
    [SpecialName]
    [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
    StringList get_RelatedProducts([In, MarshalAs(UnmanagedType.BStr)] string UpgradeCode);
  }
}
