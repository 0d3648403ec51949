/*
 * Checks at run time that the executing assembly carries an expected public key token and a valid
 * strong-name signature, and throws if either check fails. ValidateAssembly is the entry point. On
 * a runtime with major version 4 or later that is not Mono, it hands a Base64 token to
 * NativeVerifier.VerifyStrongName; on any other runtime it calls ValidateLegacy with the same
 * token. VerifyStrongName compares the token bytes, then passes the assembly's file path to a
 * signature check that by default walks the CLR hosting API: a meta-host object yields the runtime
 * matching the current version, and that runtime yields a strong-name verifier. The nested COM
 * interfaces give that chain typed calls into fixed vtable slots, and the static GUIDs select each
 * object and interface.
 */
namespace Instances
{
    using System;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Text;
    
    internal partial class StrongNameValidator
    {
        /// <summary>
        /// The U1 marshalling passes each flag, and reads the result, as a single byte rather than
        /// a 4-byte BOOL.
        /// </summary>
        [DllImport("mscoree.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.U1)]
        internal static extern bool StrongNameSignatureVerificationEx(string filePath, [MarshalAs(UnmanagedType.U1)] bool forceVerification, [MarshalAs(UnmanagedType.U1)] ref bool wasVerified);
        
        public StrongNameValidator()
        {
        }
        
        /// <summary>
        /// Type.GetType with a single name argument returns null rather than throwing when the type
        /// is absent, so a non-null result means the Mono.Runtime type is loadable in this process.
        /// </summary>
        static bool IsMonoRuntime()
        {
            return Type.GetType("Mono.Runtime") != null;
        }
        
        internal static void ValidateAssembly()
        {
            // The token is Base64 text; VerifyStrongName decodes it and compares it byte by byte
            // with the executing assembly's public key token.
            string publicKeyStrong="QujrnNQa8Lw=";
            // Both conditions must hold for the native path. A runtime below major version 4, or
            // Mono at any version, falls through to ValidateLegacy.
            if(Environment.Version.Major >= 4)
            {
                if (!IsMonoRuntime())
                {
                    // The return keeps the legacy check from also running after the native one.
                    NativeVerifier.VerifyStrongName(publicKeyStrong);
                    return;
                }
            }
            ValidateLegacy(publicKeyStrong);
        }
        
        /// <summary>
        /// Holds the GUIDs and COM interface declarations that the hosting-API chain needs. The
        /// static constructor fills the GUIDs before any member of the class is first used.
        /// </summary>
        class NativeVerifier
        {
            static Guid strongNameClassId;
            
            static Guid strongNameInterfaceId;
            
            static Guid metaHostClassId;
            
            static Guid metaHostInterfaceId;
            
            static Guid runtimeInfoInterfaceId;
            
            /// <summary>
            /// runtimeInfoInterfaceId, metaHostInterfaceId and strongNameInterfaceId hold the same
            /// values as the Guid attributes on IRuntimeInfo, IRuntimeLocator and
            /// IStrongNameVerifier, so each pointer returned for them can be wrapped as that
            /// interface.
            /// </summary>
            static NativeVerifier()
            {
                strongNameClassId = new Guid(0xB79B0ACD, 0xF5CD, 0x409B, 0xB5, 0xA5, 0xA1, 0x62, 0x44, 0x61, 0x0B, 0x92);
                strongNameInterfaceId = new Guid(0x9FD93CCF, 0x3280, 0x4391, 0xB3, 0xA9, 0x96, 0xE1, 0xCD, 0xE7, 0x7C, 0x8D);
                metaHostClassId = new Guid(0x9280188d, 0xe8e, 0x4867, 0xb3, 0xc, 0x7f, 0xa8, 0x38, 0x84, 0xe8, 0xde);
                metaHostInterfaceId = new Guid(0xD332DB9E, 0xB9B3, 0x4125, 0x82, 0x07, 0xA1, 0x48, 0x84, 0xF5, 0x32, 0x16);
                runtimeInfoInterfaceId = new Guid(0xBD39D1D2, 0xBA2F, 0x486A, 0x89, 0xB0, 0xB4, 0xB0, 0xCB, 0x46, 0x68, 0x91);
            }
            
            /// <summary>
            /// Returns an HRESULT, zero on success, and writes the created object's interface
            /// pointer into instance. VerifyViaClrApi calls it with the meta-host class and
            /// interface IDs.
            /// </summary>
            [DllImport("mscoree.dll")]
            private static extern int CLRCreateInstance(ref Guid classId, ref Guid interfaceId, ref IntPtr instance);
            
            /// <summary>
            /// Throws on any failure and never returns false. Every failure path is caught below so
            /// the final message always names the assembly, with the inner reason appended. The
            /// signature is checked by verifySignature, by default through the CLR hosting API.
            /// </summary>
            internal static void VerifyStrongName(string publicKeyToken, Func<string, bool> verifySignature = null)
            {
                // verified starts false and is set true only by a signature check that returns
                // true, so every other path ends in the throw below.
                bool verified = false;
                Exception error = null;
                try
                {
                    // A null or empty token skips the token comparison and goes straight to the
                    // signature check.
                    if(publicKeyToken != null)
                    {
                        if(publicKeyToken.Length > 0)
                        {
                            byte[] expectedToken = System.Convert.FromBase64String(publicKeyToken);
                            if(expectedToken != null)
                            {
                                byte[] actualToken = Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken();
                                // The expected token's length drives the loop, so an 8-byte
                                // expected token compares the first 8 bytes of the actual one. Any
                                // exception raised here, such as from indexing past a shorter
                                // actual token, is caught below and becomes the failure message.
                                for (int index = 0; index < expectedToken.Length; index += 1)
                                {
                                    if(expectedToken[index] != actualToken[index])
                                    {
                                        throw new Exception("Public Key mistmatch");
                                    }
                                }
                            }
                        }
                    }
                    string assemblyFileName = Assembly.GetExecutingAssembly().Location;
                    // An empty Location, as for an assembly loaded from bytes, leaves verified
                    // false with no error recorded, so the thrown message has no inner reason
                    // appended.
                    if(assemblyFileName == null || assemblyFileName.Length==0)
                        verified = false;

                    else
                    {
                        // When a verifySignature delegate is given, it replaces the CLR hosting
                        // call. A false result is turned into an exception so that the final
                        // message carries a reason.
                        verified = (verifySignature ?? VerifyViaClrApi)(assemblyFileName);
                        if(verified == false)
                        {
                            throw new Exception("Verification via API failed.");
                        }
                    }
                }

                catch(Exception exception)
                {
                    error = exception;
                }
                if(verified == false)
                {
                    // The assembly is named by its simple name from GetName().Name.
                    string message = string.Concat("Strong name validation for the assembly '" , Assembly.GetExecutingAssembly().GetName().Name , "'  failed. Assembly not strong-named or is tampered. ");
                    if(error != null)
                    {
                        message = string.Concat(message, error.Message);
                    }
                    throw new Exception(message);
                }
            }
            
            /// <summary>
            /// Walks the meta-host, the runtime info and the verifier in that order. Each step
            /// requires a zero HRESULT and a non-null pointer; a step that fails falls through to
            /// return false. The result is true only when the verifier's call succeeds and it
            /// reports the file as verified.
            /// </summary>
            static bool VerifyViaClrApi(string assemblyFileName)
            {
                IRuntimeLocator runtimeLocator = null;
                IRuntimeInfo runtimeInfo = null;
                IStrongNameVerifier strongNameVerifier = null;
                try
                {
                    IntPtr pointer = System.IntPtr.Zero;
                    int result=CLRCreateInstance(ref metaHostClassId, ref metaHostInterfaceId, ref pointer);

                    if(result == 0)
                    {
                        if (pointer!=IntPtr.Zero)
                        {
                            runtimeLocator = Marshal.GetObjectForIUnknown(pointer) as IRuntimeLocator;
                            // The wrapper from GetObjectForIUnknown holds its own reference, so
                            // the reference handed out by CLRCreateInstance is released at once.
                            // The wrapper itself is released in the finally block.
                            int locatorReferences=Marshal.Release(pointer);

                            // For Environment.Version 4.0.30319.42000, cutting at the last dot
                            // gives 4.0.30319, and the request then asks for v4.0.30319, the
                            // version this process reports.
                            string runtimeVersion = Environment.Version.ToString();
                            runtimeVersion = string.Concat("v" , runtimeVersion.Substring(0, runtimeVersion.LastIndexOf('.')));

                            pointer=IntPtr.Zero;
                            result=runtimeLocator.GetRuntime(runtimeVersion,ref runtimeInfoInterfaceId , out pointer);
                            if(result == 0)
                            {
                                if (pointer != System.IntPtr.Zero)
                                {
                                    runtimeInfo = Marshal.GetObjectForIUnknown(pointer) as IRuntimeInfo;
                                    // Same handoff as for the locator: the raw reference is
                                    // released here and the wrapper is kept until finally.
                                    int runtimeInfoReferences=Marshal.Release(pointer);

                                    // Cleared before the ref call so that the non-null test below
                                    // reflects only what GetInterface wrote, not the runtime-info
                                    // pointer that was already released.
                                    pointer = IntPtr.Zero;
                                    result = runtimeInfo.GetInterface(ref strongNameClassId , ref strongNameInterfaceId , ref pointer);

                                    if (result == 0)
                                    {
                                        if (pointer != IntPtr.Zero)
                                        {
                                            strongNameVerifier = Marshal.GetObjectForIUnknown(pointer) as IStrongNameVerifier;
                                            int verifierReferences=Marshal.Release(pointer);

                                            byte wasVerified = 0;
                                            // forceVerification is passed as 1, and the byte-typed
                                            // parameters match a one-byte boolean layout. The
                                            // answer is true only when the HRESULT is zero and
                                            // wasVerified comes back non-zero.
                                            result=strongNameVerifier.VerifyStrongName(assemblyFileName, (byte)1, ref wasVerified);
                                            return (result != 0 ? false : wasVerified != 0);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // Releases the wrappers in reverse order of acquisition. Because this is a
                    // finally block, each wrapper created above is released whether the method
                    // returns or throws.
                    if (strongNameVerifier != null)
                    {
                        int verifierRemaining=Marshal.ReleaseComObject(strongNameVerifier);
                        strongNameVerifier=null;
                    }
                    if (runtimeInfo != null)
                    {
                        int runtimeInfoRemaining=Marshal.ReleaseComObject(runtimeInfo);
                        runtimeInfo=null;
                    }
                    if (runtimeLocator != null)
                    {
                        int locatorRemaining=Marshal.ReleaseComObject(runtimeLocator);
                        runtimeLocator=null;
                    }
                }
                // Reached when any HRESULT is non-zero or any returned pointer is null.
                return false;
            }
            
            // PInvoke and internal Stuff
            [ComImport]
            [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
            [Guid("BD39D1D2-BA2F-486a-89B0-B4B0CB466891")]
            interface IRuntimeInfo
            {
                /// <summary>
                /// With InterfaceIsIUnknown, methods bind to vtable slots in declaration order
                /// after IUnknown's three, so the six entries before GetInterface put it in the
                /// seventh slot. Reordering or removing entries would call a different native
                /// method. PreserveSig returns each HRESULT as an int instead of throwing.
                /// </summary>
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int RuntimeInfoOp01();
                
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int RuntimeInfoOp02();
                
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int RuntimeInfoOp03();
                
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int RuntimeInfoOp04();
                
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int RuntimeInfoOp05();
                
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int RuntimeInfoOp06();
                
                /// <summary>
                /// Writes the requested object's interface pointer into instance. It is called with
                /// the strong-name class and interface IDs.
                /// </summary>
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int GetInterface(ref Guid classId, ref Guid interfaceId, ref IntPtr instance);
                
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int RuntimeInfoOp08();
                
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int RuntimeInfoOp09();
                
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int RuntimeInfoOp10();
                
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int RuntimeInfoOp11();
                
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int RuntimeInfoOp12();
            }
            
            [ComImport]
            [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
            [Guid("D332DB9E-B9B3-4125-8207-A14884F53216")]
            interface IRuntimeLocator
            {
                /// <summary>
                /// GetRuntime takes the first slot after IUnknown. version is a string such as
                /// v4.0.30319, and the interface pointer comes back through the out parameter.
                /// </summary>
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int GetRuntime(String version, ref Guid interfaceId, out IntPtr runtime);
                
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int GetVersionString(String filePath, StringBuilder buffer, ref uint bufferLength);
                
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int LocatorOp03();
                
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int LocatorOp04();
                
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int LocatorOp05();
                
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int LocatorOp06();
                
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int LocatorOp07();
            }
            
            [ComImport]
            [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
            [Guid("9FD93CCF-3280-4391-B3A9-96E1CDE77C8D")]
            interface IStrongNameVerifier
            {
                /// <summary>
                /// The twenty entries before VerifyStrongName put it in the twenty-first slot after
                /// IUnknown. Entries declared after it do not shift the slots of earlier methods.
                /// </summary>
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int VerifierOp01();
                
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int VerifierOp02();
                
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int VerifierOp03();
                
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int VerifierOp04();
                
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int VerifierOp05();
                
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int VerifierOp06();
                
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int VerifierOp07();
                
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int VerifierOp08();
                
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int VerifierOp09();
                
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int VerifierOp10();
                
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int VerifierOp11();
                
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int VerifierOp12();
                
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int VerifierOp13();
                
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int VerifierOp14();
                
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int VerifierOp15();
                
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int VerifierOp16();
                
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int VerifierOp17();
                
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int VerifierOp18();
                
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int VerifierOp19();
                
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int VerifierOp20();
                
                /// <summary>
                /// The booleans travel as single bytes. VerifyViaClrApi treats a non-zero
                /// wasVerified on a zero HRESULT as success.
                /// </summary>
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int VerifyStrongName(string filePath, byte forceVerification, ref byte wasVerified);
                
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int VerifierOp21();
                
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int VerifierOp22();
                
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int VerifierOp23();
                
                [MethodImpl(MethodImplOptions.PreserveSig)]
                int VerifierOp24();
            }
        }
    }
}
