using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace NetAssemblyInfo
{
    /// <summary>
    /// The field order follows the native struct, because it is marshaled by position. szLocale,
    /// rProcessor and rOS are native pointers, and the three counts give their sizes.
    /// </summary>
    public struct ASSEMBLYMETADATA
    {
        public ushort usMajorVersion; // Major Version.
        public ushort usMinorVersion; // Minor Version.
        public ushort usBuildNumber; // Build Number.
        public ushort usRevisionNumber; // Revision Number.
        public IntPtr szLocale; // Locale.
        public uint cbLocale; // [IN] Size of the buffer in wide chars.
        public IntPtr rProcessor; // Processor ID array.
        public uint ulProcessor; // [IN] Size of the Processor ID array.
        public IntPtr rOS; // OSINFO array.
        public uint ulOS; // [IN] Size of the OSINFO array.
    }

    /// <summary>
    /// All three strings are marshaled as null-terminated UTF-16 pointers.
    /// </summary>
    public struct IDENTITY_ATTRIBUTE
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string Namespace;

        [MarshalAs(UnmanagedType.LPWStr)] public string Name;

        [MarshalAs(UnmanagedType.LPWStr)] public string Value;
    }

    public struct OSINFO
    {
        public uint dwOSPlatformId;
        public uint dwOSMajorVersion;
        public uint dwOSMinorVersion;
    }

    /// <summary>
    /// The methods must stay in vtable order, because COM calls them by slot and not by name.
    /// PreserveSig with a void return drops the HRESULT, so these calls do not report failure by
    /// throwing.
    /// </summary>
    [ComImport]
    [Guid("EE62470B-E94B-424e-9B7C-2F00C9249F93")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMetaDataAssemblyImport
    {
        //STDAPI GetAssemblyProps(
        //  [in]  mdAssembly mda,                   // The Assembly for which to get the properties.
        //  [out] const void **ppbPublicKey,        // Pointer to the public key.
        //  [out] ULONG    *pcbPublicKey,           // Count of bytes in the public key.
        //  [out] ULONG    *pulHashAlgId,           // Hash Algorithm.
        //  [out] LPWSTR    szName,                 // Buffer to fill with assembly's simply name.
        //  [in]  ULONG     cchName,                // Size of buffer in wide chars.
        //  [out] ULONG    *pchName,                // Actual # of wide chars in name.
        //  [out] ASSEMBLYMETADATA *pMetaData,      // Assembly MetaData.
        //  [out] DWORD    *pdwAssemblyFlags);      // Flags.
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void GetAssemblyProps(
            [In] uint mda,
            [Out] IntPtr ppbPublicKey,
            out uint pcbPublicKey,
            out uint pulHashAlgId,
            [MarshalAs(UnmanagedType.LPWStr), Out] StringBuilder szName,
            [In] uint cchName,
            out uint pchName,
            out ASSEMBLYMETADATA pMetaData,
            out CorAssemblyFlags pdwAssemblyFlags);

        //STDAPI GetAssemblyRefProps(
        //  [in]  mdAssemblyRef mdar,               // The AssemblyRef.
        //  [out] const void **ppbPublicKeyOrToken, // Pointer to the public key or token.
        //  [out] ULONG    *pcbPublicKeyOrToken,    // Count of bytes in the public key or token.
        //  [out] LPWSTR    szName,                 // Buffer to fill with name.
        //  [in]  ULONG     cchName,                // Size of buffer in wide chars.
        //  [out] ULONG    *pchName,                // Actual # of wide chars in name.
        //  [out] ASSEMBLYMETADATA *pMetaData,      // Assembly MetaData.
        //  [out] const void **ppbHashValue,        // Hash blob.
        //  [out] ULONG    *pcbHashValue,           // Count of bytes in the hash blob.
        //  [out] DWORD    *pdwAssemblyRefFlags);   // Flags.
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void GetAssemblyRefProps(
            [In] uint mdar,
            [Out] IntPtr ppbPublicKeyOrToken,
            out uint pcbPublicKeyOrToken,
            [MarshalAs(UnmanagedType.LPWStr), Out] StringBuilder szName,
            [In] uint cchName,
            out uint pchName,
            out ASSEMBLYMETADATA pMetaData,
            [Out] IntPtr ppbHashValue,
            out uint pcbHashValue,
            out CorAssemblyFlags pdwAssemblyFlags);

        //STDAPI GetFileProps(
        //  [in]  mdFile mdf,           // The File for which to get the properties.
        //  [out] LPWSTR szName,        // Buffer to fill with name.
        //  [in]  ULONG cchName,        // Size of buffer in wide chars.
        //  [out] ULONG *pchName,       // Actual # of wide chars in name.
        //  [out] const void **ppbHashValue, // Pointer to the Hash Value Blob.
        //  [out] ULONG *pcbHashValue,  // Count of bytes in the Hash Value Blob.
        //  [out] DWORD *pdwFileFlags); // Flag.
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void GetFileProps(
            [In] uint mdf,
            [MarshalAs(UnmanagedType.LPWStr), Out] StringBuilder szName,
            [In] uint cchName,
            out uint pchName,
            out IntPtr ppbHashValue,
            out uint pcbHashValue,
            out CorFileFlags pdwFileFlags);

        //STDAPI GetExportedTypeProps(
        //  [in]  mdExportedType mdct,  // The ExportedType for which to get the properties.
        //  [out] LPWSTR    szName,     // Buffer to fill with name.
        //  [in]  ULONG     cchName,    // Size of buffer in wide chars.
        //  [out] ULONG     *pchName,   // Actual # of wide chars in name.
        //  [out] mdToken   *ptkImplementation, // mdFile or mdAssemblyRef that provides the ExportedType.
        //  [out] mdTypeDef *ptkTypeDef, // TypeDef token within the file.
        //  [out] DWORD     *pdwExportedTypeFlags);   // Flags.
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void GetExportedTypeProps(
            [In] uint mdct,
            [MarshalAs(UnmanagedType.LPWStr), Out] StringBuilder szName,
            [In] uint cchName,
            out uint pchName,
            out uint ptkImplementation,
            out uint ptkTypeDef,
            out CorTypeAttr pdwExportedTypeFlags);

        //STDAPI GetManifestResourceProps(
        //  [in]  mdManifestResource mdmr,  // The ManifestResource for which to get the properties.
        //  [out] LPWSTR  szName,           // Buffer to fill with name.
        //  [in]  ULONG   cchName,          // Size of buffer in wide chars.
        //  [out] ULONG   *pchName,         // Actual # of wide chars in name.
        //  [out] mdToken *ptkImplementation, // mdFile or mdAssemblyRef that provides the ExportedType.
        //  [out] DWORD   *pdwOffset,       // Offset to the beginning of the resource within the file.
        //  [out] DWORD   *pdwResourceFlags); // Flags.
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void GetManifestResourceProps(
            [In] uint mdmr,
            [MarshalAs(UnmanagedType.LPWStr), Out] StringBuilder szName,
            [In] uint cchName,
            out uint pchName,
            out uint ptkImplementation,
            out uint pdwOffset,
            out CorManifestResourceFlags pdwResourceFlags);

        //STDAPI EnumAssemblyRefs(
        //  [in,out] HCORENUM *phEnum,        // Pointer to the enum.
        //  [out]    mdAssemblyRef rAssemblyRefs[],      // Put AssemblyRefs here.
        //  [in]     ULONG     cMax,           // Max AssemblyRefs to put.
        //  [out]    ULONG     *pcTokens);     // Put # put here.
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void EnumAssemblyRefs(
            [In] ref IntPtr phEnum,
            [Out] [MarshalAs(UnmanagedType.LPArray)] uint[] rAssemblyRefs,
            [In] uint cMax,
            out uint pcTokens);

        //STDAPI EnumFiles(
        //  [in,out] HCORENUM *phEnum,        // Pointer to the enum.
        //  [out]    mdFile   rFiles[],       // Put Files here.
        //  [in]     ULONG    cMax,           // Max Files to put.
        //  [out]    ULONG    *pcTokens);     // Put # put here.
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void EnumFiles(
            [In] ref IntPtr phEnum,
            [Out] [MarshalAs(UnmanagedType.LPArray)] uint[] rFiles,
            [In] uint cMax,
            out uint pcTokens);

        //STDAPI EnumExportedTypes(
        //  [in,out] HCORENUM *phEnum,        // Pointer to the enum.
        //  [out]    mdExportedType rExportedTypes[], // Put ExportedTypes here.
        //  [in]     ULONG     cMax,           // Max ExportedTypes to put.
        //  [out]    ULONG     *pcTokens);     // Put # put here.
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void EnumExportedTypes(
            [In] ref IntPtr phEnum,
            [Out] [MarshalAs(UnmanagedType.LPArray)] uint[] rExportedTypes,
            [In] uint cMax,
            out uint pcTokens);

        //STDAPI EnumManifestResources(
        //  [in,out] HCORENUM *phEnum,        // Pointer to the enum.
        //  [out] mdManifestResource rManifestResources[], // Put ManifestResources here.
        //  [in]  ULONG  cMax,                // Max Resources to put.
        //  [out] ULONG  *pcTokens);          // Put # put here.
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void EnumManifestResources(
            [In] ref IntPtr phEnum,
            [Out] [MarshalAs(UnmanagedType.LPArray)] uint[] rManifestResources,
            [In] uint cMax,
            out uint pcTokens);

        //STDAPI GetAssemblyFromScope([out] mdAssembly *ptkAssembly); // Put token here.
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void GetAssemblyFromScope(out uint ptkAssembly);

        //STDAPI FindExportedTypeByName([in]  LPCWSTR szName,           // Name of the ExportedType.
        //                              [in]  mdToken mdtExportedType,  // ExportedType for the enclosing class.
        //                              [out] mdExportedType mdct);               // Put the ExportedType token here.
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void FindExportedTypeByName(
            [In] [MarshalAs(UnmanagedType.LPWStr)] string szName,
            [In] uint mdtExportedType,
            out uint mdExportedType);

        //STDAPI FindManifestResourceByName([in]  LPCWSTR szName,          // Name of the ManifestResource.
        //                                  [out] mdManifestResource *ptkManifestResource); // Put the ManifestResource token here.
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void FindManifestResourceByName(
            [In] [MarshalAs(UnmanagedType.LPWStr)] string szName,
            out uint ptkManifestResource);

        //STDAPI CloseEnum([in] HCORENUM hEnum);          // Enum to be closed
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void CloseEnum(
            [In] IntPtr hEnum);

        //STDAPI FindAssembliesByName([in]  LPCWSTR  szAppBase,   // Optional - can be NULL 
        //                            [in]  LPCWSTR  szPrivateBin,   // Optional - can be NULL 
        //                            [in]  LPCWSTR  szAssemblyName,   // Required - this can't be null   
        //                            [out] IUnknown *ppIUnk[],   // Put IMetaDataAssemblyImport instances here. 
        //                            [in]  ULONG    cMax,        // The max number to put.
        //                            [out] ULONG    *pcAssemblies);  // The number of assemblies returned.
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void FindAssembliesByName(
            [In] [MarshalAs(UnmanagedType.LPWStr)] string szAppBase,
            [In] [MarshalAs(UnmanagedType.LPWStr)] string szPrivateBin,
            [In] [MarshalAs(UnmanagedType.LPWStr)] string szAssemblyName,
            [MarshalAs(UnmanagedType.Interface)] out Object[] ppIUnk,
            [In] uint cMax,
            out uint pcAssemblies);
    }

    [ComImport]
    [Guid("6eaf5ace-7917-4f3c-b129-e046a9704766")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IReferenceIdentity
    {
        //STDAPI GetAttribute(
        //  [in]  LPCWSTR Namespace,            // The attribute's namespace, or NULL.
        //  [in]  LPCWSTR Name,                 // The attribute's name.
        //  [out] LPWSTR *Value);               // The attribute's value, or NULL when it has none.
        [return: MarshalAs(UnmanagedType.LPWStr)]
        string GetAttribute(
            [In] [MarshalAs(UnmanagedType.LPWStr)] string Namespace,
            [In] [MarshalAs(UnmanagedType.LPWStr)] string Name);
    }

    [ComImport]
    [Guid("809C652E-7396-11D2-9771-00A0C9B4D50C")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMetaDataDispenser
    {
        //STDAPI DefineScope(
        //  [in]  REFCLSID rclsid,              // What version to create.
        //  [in]  DWORD    dwCreateFlags,       // Flags on the create.
        //  [in]  REFIID   riid,                // The interface desired.
        //  [out] IUnknown **ppIUnk);           // Return interface on success.
        void DefineScope(
            [In] ref Guid rclsid,
            [In] uint dwCreateFlags,
            [In] ref Guid riid,
            [MarshalAs(UnmanagedType.IUnknown)] out Object ppIUnk);

        //STDAPI OpenScope(
        //  [in]  LPCWSTR  szScope,             // The scope to open.
        //  [in]  DWORD    dwOpenFlags,         // Open mode flags.
        //  [in]  REFIID   riid,                // The interface desired.
        //  [out] IUnknown **ppIUnk);           // Return interface on success.
        void OpenScope(
            [In] [MarshalAs(UnmanagedType.LPWStr)] string szScope,
            [In] CorOpenFlags dwOpenFlags,
            [In] ref Guid riid,
            [MarshalAs(UnmanagedType.IUnknown)] out Object ppIUnk);
    }

    /// <summary>
    /// Masked fields such as visibility, layout and string format hold one value each. Read them
    /// with the mask, for example (attr &amp; tdVisibilityMask) == tdNestedPrivate.
    /// </summary>
    [Flags()]
    public enum CorTypeAttr : uint
    {
        // Use this mask to retrieve the type visibility information.
        tdVisibilityMask = 0x00000007,
        tdNotPublic = 0x00000000,     // Class is not public scope.
        tdPublic = 0x00000001,     // Class is public scope.
        tdNestedPublic = 0x00000002,     // Class is nested with public visibility.
        tdNestedPrivate = 0x00000003,     // Class is nested with private visibility.
        tdNestedFamily = 0x00000004,     // Class is nested with family visibility.
        tdNestedAssembly = 0x00000005,     // Class is nested with assembly visibility.
        tdNestedFamANDAssem = 0x00000006,     // Class is nested with family and assembly visibility.
        tdNestedFamORAssem = 0x00000007,     // Class is nested with family or assembly visibility.

        // Use this mask to retrieve class layout information
        tdLayoutMask = 0x00000018,
        tdAutoLayout = 0x00000000,     // Class fields are auto-laid out
        tdSequentialLayout = 0x00000008,     // Class fields are laid out sequentially
        tdExplicitLayout = 0x00000010,     // Layout is supplied explicitly
        // end layout mask

        // Use this mask to retrieve class semantics information.
        tdClassSemanticsMask = 0x00000020,
        tdClass = 0x00000000,     // Type is a class.
        tdInterface = 0x00000020,     // Type is an interface.
        // end semantics mask

        // Special semantics in addition to class semantics.
        tdAbstract = 0x00000080,     // Class is abstract
        tdSealed = 0x00000100,     // Class is concrete and may not be extended
        tdSpecialName = 0x00000400,     // Class name is special.  Name describes how.

        // Implementation attributes.
        tdImport = 0x00001000,     // Class / interface is imported
        tdSerializable = 0x00002000,     // Class is Serializable.

        // Use tdStringFormatMask to retrieve string information for native interop
        tdStringFormatMask = 0x00030000,
        tdAnsiClass = 0x00000000,     // LPTSTR is interpreted as ANSI in this class
        tdUnicodeClass = 0x00010000,     // LPTSTR is interpreted as UNICODE
        tdAutoClass = 0x00020000,     // LPTSTR is interpreted automatically
        tdCustomFormatClass = 0x00030000,     // A non-standard encoding specified by CustomFormatMask
        tdCustomFormatMask = 0x00C00000,     // Use this mask to retrieve non-standard encoding information
                                             // for native interop. The meaning of the values of these 2 bits is unspecified.
        // end string format mask

        tdBeforeFieldInit = 0x00100000,     // Initialize the class any time before first static field access.
        tdForwarder = 0x00200000,     // This ExportedType is a type forwarder.

        /// <summary>
        /// tdReservedMask combines tdRTSpecialName and tdHasSecurity.
        /// </summary>
        tdReservedMask = 0x00040800,
        tdRTSpecialName = 0x00000800,     // Runtime should check name encoding.
        tdHasSecurity = 0x00040000      // Class has security associate with it.
    }

    [Flags()]
    public enum CorManifestResourceFlags : uint
    {
        mrVisibilityMask = 0x0007,   // The resource can be exported or private
        mrPublic = 0x0001,   // The resource can be exported
        mrPrivate = 0x0002,   // The resource is private to the Assembly
    }

    [Flags()]
    public enum CorFileFlags : uint
    {
        /// <summary>
        /// Because this value is zero, it cannot be tested with HasFlag. Check that
        /// ffContainsNoMetaData is clear instead.
        /// </summary>
        ffContainsMetaData = 0x0000,   // This is not a resource file
        ffContainsNoMetaData = 0x0001,   // This is a resource file or other non-metadata-containing file
    }

    /// <summary>
    /// The processor architecture is a value within afPA_Mask and not a set of independent bits, so
    /// compare it after masking. For example, (flags &amp; afPA_Mask) == afPA_AMD64.
    /// </summary>
    [Flags()]
    public enum CorAssemblyFlags : uint
    {
        afPublicKey = 0x0001,   // The assembly ref holds the full (unhashed) public key.
        afPA_None = 0x0000,   // Processor Architecture unspecified
        afPA_MSIL = 0x0010,   // Processor Architecture: neutral (PE32)
        afPA_x86 = 0x0020,   // Processor Architecture: x86 (PE32)
        afPA_IA64 = 0x0030,   // Processor Architecture: Itanium (PE32+)
        afPA_AMD64 = 0x0040,   // Processor Architecture: AMD X64 (PE32+)
        afPA_NoPlatform = 0x0070,   // applies to any platform but cannot run on any (e.g. reference assembly), should not have "specified" set
        // Processor Architecture specified, executable requires a matching processor
        // If PA_Full is set and PA is not PA_None the runtime will only execute on the specific
        // processor.
        // If this flag is NOT set one assembly can have different architectures (e.g. IL).  The loader / runtime 
        // loads the actual image based on the actual platform the CLR is running on.      
        afPA_Specified = 0x0080,
        afPA_Mask = 0x0070,   // Mask of bits used for the PA flags
        /// <summary>
        /// afPA_FullMask covers afPA_Mask together with afPA_Specified.
        /// </summary>
        afPA_FullMask = 0x00F0,   // some assemblies will store the PA bits "shifted" to be more efficient, we'll only allow one bit of shifting
        afPA_Shift = 0x0004,   // # of bits to shift.
        // Platform Compatibility flags are valid for both reference and definition
        // all of these bits are currently valid for definition only
        afEnableJITcompileTracking = 0x8000,   // From "DebuggableAttribute".
        afDisableJITcompileOptimizer = 0x4000,   // From "DebuggableAttribute".
        afRetargetable = 0x0100  // The assembly can be retargeted (at runtime) to an
        // assembly from a different publisher.
    }

    [Flags()]
    public enum CorOpenFlags : uint
    {
        /// <summary>
        /// ofRead is zero, so read access is the default whenever ofWrite is not set.
        /// </summary>
        ofRead = 0x00000000,     // Open scope for read
        ofWrite = 0x00000001,     // Open scope for write.
        ofReadWriteMask = 0x00000001,     // Mask for read/write bits.
        ofCopyMemory = 0x00000002,     // Open scope with memory. Ask metadata to maintain its own copy of memory.
        ofReadOnly = 0x00000010,     // Open scope for read, and it is read only. In this case, EnC is not allowed.
        ofTakeOwnership = 0x00000020,     // The IMetaData APIs take ownership of the memory passed in via OpenScopeOnMemory
        ofNoTypeLib = 0x00000080,     // Open scope without ITypeLib implementation
        ofReserved1 = 0x00000100,     // Reserved for internal use.  Do not use!
        ofReserved2 = 0x00000200,     // Reserved for internal use.  Do not use!
        ofReserved3 = 0x00000400,     // Reserved for internal use.  Do not use!
        /// <summary>
        /// This mask also covers ofNoTypeLib and the three ofReserved values.
        /// </summary>
        ofReserved = 0xffffff80,     // Reserved.  Do not use!
    }

    internal class Program
    {
        /// <summary>
        /// This returns an HRESULT, where zero means success. On success, identity holds the
        /// identity of the file's assembly.
        /// </summary>
        [DllImport("mscorwks.dll", CharSet = CharSet.Unicode, SetLastError = false)]
        public static extern int GetAssemblyIdentityFromFile(
            [MarshalAs(UnmanagedType.LPWStr), In] String wszAssemblyPath,
            [In] ref Guid riid,
            out IReferenceIdentity identity
        );

        /// <summary>
        /// This writes the runtime version string the file was built for into szBuffer. cchBuffer
        /// counts wide characters, not bytes.
        /// </summary>
        [DllImport("mscoree.dll", CharSet = CharSet.Unicode)]
        public static extern int GetFileVersion(
            [MarshalAs(UnmanagedType.LPWStr), In] String szFilename,
            [Out] IntPtr szBuffer,
            uint cchBuffer,
            out uint dwLength
        );

        /// <summary>
        /// This is the interface ID requested from GetAssemblyIdentityFromFile. It must be the IID
        /// of IReferenceIdentity.
        /// </summary>
        readonly static Guid ReferenceIdentityGuid = Guid.Parse("6eaf5ace-7917-4f3c-b129-e046a9704766");

        /// <summary>
        /// Prints one line for each of culture, name, processor architecture, public key token and
        /// version. Next comes the runtime version, then one line for each file listed in the
        /// assembly. The return value is 0 on success and otherwise an HRESULT or a negative code.
        /// </summary>
        public static int Main(string[] args)
        {
            // The output encoding is UTF-8, so that names and cultures with non-ASCII characters
            // print correctly.
            Console.OutputEncoding = Encoding.UTF8;
            
            int hr;
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Please provide a path to the .NET assembly to load attributes from as the command line argument.");
                // A missing path returns -1 before any native call is made. None of the later
                // steps run, because hr is no longer zero.
                hr = -1;
            }
            else
            {
                IReferenceIdentity identity = null;
                Guid riid = ReferenceIdentityGuid;
                hr = GetAssemblyIdentityFromFile(args[0], ref riid, out identity);

                // Identity lines are printed only when the call succeeded and returned an object.
                // If hr is zero but no identity comes back, the later steps still run.
                if (hr == 0 && identity != null)
                {
                    try
                    {
                        var culture = identity.GetAttribute(null, "Culture");
                        // A missing Culture attribute means the assembly is culture-neutral, so
                        // "neutral" is printed instead of an empty line.
                        if (culture == null)
                        {
                            Console.Out.WriteLine("neutral");
                        }
                        else
                        {
                            Console.Out.WriteLine(culture);
                        }

                        Console.Out.WriteLine(identity.GetAttribute(null, "Name"));
                        Console.Out.WriteLine(identity.GetAttribute(null, "ProcessorArchitecture"));
                        var pkt = identity.GetAttribute(null, "PublicKeyToken");
                        // A missing token and the value "neutral" are both printed as "null", so
                        // an unsigned assembly always shows the same text. A real token is printed
                        // in upper case using invariant casing, so the output does not depend on
                        // the current culture.
                        if (pkt == null || pkt == "neutral")
                        {
                            Console.Out.WriteLine("null");
                        }
                        else
                        {
                            Console.Out.WriteLine(pkt.ToUpper(CultureInfo.InvariantCulture));
                        }

                        Console.Out.WriteLine(identity.GetAttribute(null, "Version"));

                    }
                    catch (COMException e)
                    {
                        // A failed attribute read stops the remaining identity output, and its
                        // HRESULT becomes the exit code. That code is non-zero, so the version and
                        // file steps are skipped.
                        hr = e.ErrorCode;
                    }
                }
            }

            // Each later step runs only when every earlier step left hr at zero. The first failure
            // decides the exit code.
            if (hr == 0)
            {
                const uint cchBuffer = 256;
                // The buffer holds cchBuffer UTF-16 characters, two bytes each, so 256 characters
                // take 512 bytes. It is unmanaged memory and must reach FreeHGlobal on every path.
                var szBuffer = Marshal.AllocHGlobal((int)cchBuffer * 2);

                try
                {
                    uint dwLength;
                    hr = GetFileVersion(args[0], szBuffer, cchBuffer, out dwLength);

                    if (hr == 0)
                    {
                        // dwLength counts the characters written, and the version text can include
                        // its terminating null, so nulls are stripped before printing. The text is
                        // written without a newline, which keeps the line break written before
                        // each file name from adding a blank line.
                        Console.Out.Write(Marshal.PtrToStringUni(szBuffer, (int) dwLength).Replace("\0", ""));
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(szBuffer);
                }
            }

            if (hr == 0)
            {
                try
                {
                    // MetaDataDispenser coclass
                    var clsid = new Guid("{E5CB7A31-7512-11d2-89CE-0080C792E5D8}");
                    // If the coclass cannot be created, the call throws, because GetTypeFromCLSID
                    // is passed true. If the object does not support IMetaDataDispenser, dispenser
                    // becomes null.
                    var dispenser = Activator.CreateInstance(Type.GetTypeFromCLSID(clsid, true)) as IMetaDataDispenser;

                    Object scope;
                    var riid = new Guid("{EE62470B-E94B-424e-9B7C-2F00C9249F93}"); // IMetaDataAssemblyImport
                    // ofRead opens the scope read-only. The riid value must match the Guid on
                    // IMetaDataAssemblyImport, otherwise the cast that follows fails.
                    dispenser.OpenScope(args[0], CorOpenFlags.ofRead, ref riid, out scope);

                    var assemblyimport = (IMetaDataAssemblyImport)scope;

                    var fileEnum = IntPtr.Zero;
                    const uint kMax = 256;
                    var rFiles = new uint[kMax];
                    uint pcTokens;

                    // EnumFiles is called only once, so it returns at most kMax file tokens. Any
                    // files beyond the first 256 are not listed. pcTokens is the number of tokens
                    // that were actually filled in, and it can be zero.
                    assemblyimport.EnumFiles(ref fileEnum, rFiles, (uint)rFiles.Length, out pcTokens);
                    try
                    {
                        for (int j = 0; j < pcTokens; ++j)
                        {
                            StringBuilder fileName = new StringBuilder(256);

                            IntPtr pbHashValue = IntPtr.Zero;
                            uint cbHashValue;
                            uint cchName;
                            CorFileFlags fileFlags;
                            // The file name is cut to the StringBuilder's capacity of 256. cchName
                            // gives the full length, but it is not checked. The hash value and the
                            // flags are read and then ignored.
                            assemblyimport.GetFileProps(rFiles[j], fileName, (uint)fileName.Capacity, out cchName, out pbHashValue, out cbHashValue, out fileFlags);

                            Console.Out.WriteLine();
                            Console.Out.Write(fileName.ToString());

                        }
                    }
                    finally
                    {
                        // The enumeration handle created by EnumFiles is closed even when
                        // GetFileProps throws. When the assembly has no File entries, the handle
                        // may still be zero.
                        assemblyimport.CloseEnum(fileEnum);
                    }
                }
                catch (COMException)
                {
                    // Any COM failure while opening the metadata or listing files exits with -2,
                    // so it can be told apart from a missing argument (-1) and from HRESULT
                    // failures.
                    hr = -2;
                }
            }

            return hr;
        }
    }
}
