using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace CalraTor
{
	/// <summary>Passwords kept in SecureString, stored encrypted for the current user (DPAPI).</summary>
	public static class SecureStr
	{
		/// <summary>
		/// Decryption uses the same entropy bytes, so changing this string makes every stored
		/// password decrypt to an empty SecureString.
		/// </summary>
		private static readonly byte[] entropy = Encoding.Unicode.GetBytes("CalraTor.SecureStr");

		public static SecureString ToSecureString(string input)
		{
			SecureString secure = new SecureString();
			if (input != null)
				foreach (char c in input) secure.AppendChar(c);
			secure.MakeReadOnly();
			return secure;
		}

		public static string ToInsecureString(SecureString input)
		{
			if (input == null) return string.Empty;
			// The BSTR holds plaintext in unmanaged memory, and the finally zeroes and frees it
			// even when the conversion throws.
			IntPtr ptr = Marshal.SecureStringToBSTR(input);
			try { return Marshal.PtrToStringBSTR(ptr); }
			finally { Marshal.ZeroFreeBSTR(ptr); }
		}

		public static string EncryptString(SecureString input)
		{
			// With CurrentUser scope, only the same Windows user can decrypt the Base64 result.
			byte[] encrypted = ProtectedData.Protect(Encoding.Unicode.GetBytes(ToInsecureString(input)), entropy, DataProtectionScope.CurrentUser);
			return Convert.ToBase64String(encrypted);
		}

		/// <summary>Null, empty or text that this machine did not encrypt gives an empty SecureString.</summary>
		public static SecureString DecryptString(string encryptedData)
		{
			if (string.IsNullOrEmpty(encryptedData)) return new SecureString();
			try
			{
				byte[] decrypted = ProtectedData.Unprotect(Convert.FromBase64String(encryptedData), entropy, DataProtectionScope.CurrentUser);
				return ToSecureString(Encoding.Unicode.GetString(decrypted));
			}
			catch (Exception)
			{
				// Bad Base64, data protected by another user and a different entropy all end here.
				return new SecureString();
			}
		}
	}

	/// <summary>The token that LogonUser returns, closed with CloseHandle.</summary>
	public sealed class SafeTokenHandle : SafeHandleZeroOrMinusOneIsInvalid
	{
		/// <summary>
		/// The handle is owned, so it is closed when the SafeHandle is disposed.
		/// </summary>
		private SafeTokenHandle() : base(true) { }

		[DllImport("kernel32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool CloseHandle(IntPtr handle);

		protected override bool ReleaseHandle()
		{
			return CloseHandle(handle);
		}
	}

	public enum LogonUserType
	{
		LOGON32_LOGON_INTERACTIVE = 2,
		LOGON32_LOGON_NEW_CREDENTIALS = 9
	}

	public enum LogonUserProvider
	{
		LOGON32_PROVIDER_DEFAULT = 0,
		LOGON32_PROVIDER_WINNT50 = 3
	}
}
