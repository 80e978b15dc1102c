/*
 * Wraps Windows DPAPI (ProtectedData) at machine scope for two kinds of data, "Pass" and "Save".
 * Each kind has its own entropy array, and a blob can only be unprotected with the same entropy
 * used to protect it. All four methods return null on any failure instead of throwing, and send
 * the details only to debug output. Callers must therefore check for null.
 */
using System;
using System.Security.Cryptography;

namespace BravaLor.Datasources.HubSpot.RUS2015.Support
{
    class Protection
    {
        // Create byte array for additional entropy when using Protect method.
        static byte[] additionalDataPass = new byte[] { 0, 0, 0, 0, 0, 0 };
        /// <summary>
        /// Entropy for the Save pair; data from ProtectSave must go back through UnprotectSave.
        /// </summary>
        static byte[] additionalDataSave = new byte[] { 0, 0, 0, 0, 0, 0, 0, 0, 0 };

        /// <summary>
        /// With LocalMachine scope, any process on the same computer can unprotect the result, but
        /// another computer cannot. Null input raises an exception, which is caught here and turned
        /// into null.
        /// </summary>
        public static byte[] ProtectPass(byte[] data)
        {
            try
            {
                return ProtectedData.Protect(data, additionalDataPass, DataProtectionScope.LocalMachine);
            }
            catch (CryptographicException e)
            {
                System.Diagnostics.Debug.WriteLine("Pass was not encrypted. An error occurred.");
                System.Diagnostics.Debug.WriteLine(e.ToString());
                return null;
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine(e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Mismatched entropy, or a blob made on another machine, raises CryptographicException,
        /// which becomes a null return.
        /// </summary>
        public static byte[] UnprotectPass(byte[] data)
        {
            try
            {
                return ProtectedData.Unprotect(data, additionalDataPass, DataProtectionScope.LocalMachine);
            }
            catch (CryptographicException e)
            {
                System.Diagnostics.Debug.WriteLine("Pass was not decrypted. An error occurred.");
                System.Diagnostics.Debug.WriteLine(e.ToString());
                return null;
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine(e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Same as ProtectPass, but uses the Save entropy, so the two kinds of blob are not
        /// interchangeable.
        /// </summary>
        public static byte[] ProtectSave(byte[] data)
        {
            try
            {
                return ProtectedData.Protect(data, additionalDataSave, DataProtectionScope.LocalMachine);
            }
            catch (CryptographicException e)
            {
                System.Diagnostics.Debug.WriteLine("Pass was not encrypted. An error occurred.");
                System.Diagnostics.Debug.WriteLine(e.ToString());
                return null;
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine(e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Returns null when the blob was not made by ProtectSave on this machine.
        /// </summary>
        public static byte[] UnprotectSave(byte[] data)
        {
            try
            {
                return ProtectedData.Unprotect(data, additionalDataSave, DataProtectionScope.LocalMachine);
            }
            catch (CryptographicException e)
            {
                System.Diagnostics.Debug.WriteLine("Pass was not decrypted. An error occurred.");
                System.Diagnostics.Debug.WriteLine(e.ToString());
                return null;
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine(e.ToString());
                return null;
            }
        }

    }
}
