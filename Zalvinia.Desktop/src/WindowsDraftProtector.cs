namespace Zalvinia.Desktop;

using System.Security.Cryptography;
using Zalvinia.Desktop.Core;

/// <summary>Protects unfinished drafts with Windows data protection for the current user.</summary>
public sealed class WindowsDraftProtector : IDraftProtector
{
    public byte[] Protect(byte[] value) => ProtectedData.Protect(value, null, DataProtectionScope.CurrentUser);
    public byte[] Unprotect(byte[] value) => ProtectedData.Unprotect(value, null, DataProtectionScope.CurrentUser);
}
