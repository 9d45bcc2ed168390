/*
 * Managed COM bindings for the Navisworks API, used to walk the geometry under a model path. An
 * InwOaPath returns its fragments from Fragments(). That InwNodeFragsColl is enumerated through
 * the COM new-enum member, and each item is used as an InwOaFragment3. A fragment supplies its
 * local-to-world InwLTransform3f. Through GenerateSimplePrimitives it also reports triangles,
 * lines and points to the InwSimplePrimitivesCB passed in, whose InwSimpleVertex arguments expose
 * coord and color as VARIANTs. The interfaces are matched to the COM types by GUID and their
 * members by DispId, so neither may change.
 */
using System;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Autodesk.Navisworks.Api.Interop.ComApi
{
    /// <summary>
    /// TypeIdentifier ties this enum by scope GUID and full name to the same type elsewhere, so
    /// values pass between them without conversion.
    /// </summary>
    [TypeIdentifier("50667E63-6A37-5256-BE55-538C314124BD", "Autodesk.Navisworks.Api.Interop.ComApi.nwEVertexProperty")]
    public enum nwEVertexProperty
    {
        eNONE,
        eNORMAL,
        eCOLOR,
        /// <summary>
        /// Values 1, 2 and 4 are distinct bits and can be OR-ed: eNORMAL | eCOLOR gives 3, eNORMAL
        /// | eTEX_COORD gives 5, and eNONE (0) asks for no extra vertex data.
        /// </summary>
        eTEX_COORD = 4
    }

    [ComImport, Guid("96E07BA0-5FDF-11D5-A06E-00B0D011BBC8"), TypeIdentifier]
    public interface InwLTransform3f : InwBase
    {
        [DispId(0x60020000)]
        Object Matrix
        {
            // The matrix comes back as a VARIANT (UnmanagedType.Struct) and surfaces as object, so
            // the caller must cast or unpack it.
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Struct)]
            [DispId(0x60020000)]
            get;
        }

    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsDual), Guid("96E07B9D-5FDF-11D5-A06E-00B0D011BBC8"), TypeIdentifier, DefaultMember("Item")]
    public interface InwNodeFragsColl : InwCollBase
    {
        /// <summary>
        /// DispId -4 is the standard COM new-enum member; the custom marshaler wraps the returned
        /// IEnumVARIANT as an IEnumerator, so foreach works on the collection and yields plain
        /// objects.
        /// </summary>
        [DispId(-4), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        IEnumerator GetEnumerator();
    }

    /// <summary>
    /// Members of a ComImport interface bind to native slots in declaration order, so reordering or
    /// inserting members here changes which native method a call reaches.
    /// </summary>
    [ComImport, Guid("38B36FDE-86B8-4A12-B379-602684ABC010"), TypeIdentifier]
    public interface InwOaFragment3 : InwOaFragment2
    {
        [DispId(0x60020000)]
        InwOaPath path
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            [DispId(0x60020000)]
            get;
        }
        /// <summary>
        /// The returned transform object holds the values in its Matrix property.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0x60020003)]
        [return: MarshalAs(UnmanagedType.Interface)]
        InwLTransform3f GetLocalToWorldMatrix();
        /// <summary>
        /// bits selects which vertex properties the generated vertices carry; cb receives each
        /// primitive through Triangle, Line, Point or SnapPoint.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0x60030000)]
        void GenerateSimplePrimitives([In] nwEVertexProperty bits, [In, MarshalAs(UnmanagedType.Interface)] InwSimplePrimitivesCB cb);
        /// <summary>
        /// Uses the same bit form as the bits argument above.
        /// </summary>
        [DispId(0x60030002)]
        nwEVertexProperty VertexProps
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0x60030002)]
            get;
        }

    }

    [ComImport, Guid("7CA0D669-EAFF-11D4-A066-00B0D011BBC8"), TypeIdentifier]
    public interface InwOaPath : InwBase
    {
        [DispId(0x60020000)]
        Object ArrayData
        {
            // Read and written as a VARIANT, exposed as object.
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Struct)]
            [DispId(0x60020000)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0x60020000)]
            [param: In]
            [param: MarshalAs(UnmanagedType.Struct)]
            set;
        }
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0x60020005)]
        [return: MarshalAs(UnmanagedType.Interface)]
        InwNodeFragsColl Fragments();
    }

    /// <summary>
    /// The object passed as cb to GenerateSimplePrimitives implements this; unlike the other
    /// interfaces here, it does not extend InwBase.
    /// </summary>
    [ComImport, Guid("1F4067D7-48FB-4759-BB8E-3E4A281FC841"), TypeIdentifier]
    public interface InwSimplePrimitivesCB
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0x60010000)]
        void Triangle([In, MarshalAs(UnmanagedType.Interface)] InwSimpleVertex v1, [In, MarshalAs(UnmanagedType.Interface)] InwSimpleVertex v2, [In, MarshalAs(UnmanagedType.Interface)] InwSimpleVertex v3);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0x60010001)]
        void Line([In, MarshalAs(UnmanagedType.Interface)] InwSimpleVertex v1, [In, MarshalAs(UnmanagedType.Interface)] InwSimpleVertex v2);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0x60010002)]
        void Point([In, MarshalAs(UnmanagedType.Interface)] InwSimpleVertex v1);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0x60010003)]
        void SnapPoint([In, MarshalAs(UnmanagedType.Interface)] InwSimpleVertex v1);
    }

    [ComImport, Guid("3EF67071-EEB7-4E23-BACD-6A7251492A37"), TypeIdentifier]
    public interface InwSimpleVertex : InwBase
    {
        /// <summary>
        /// Both coord and color come back as VARIANTs exposed as object and need unpacking by the
        /// caller.
        /// </summary>
        [DispId(0x60020000)]
        Object coord
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Struct)]
            [DispId(0x60020000)]
            get;
        }
        [DispId(0x60020003)]
        Object color
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Struct)]
            [DispId(0x60020003)]
            get;
        }

    }
}
