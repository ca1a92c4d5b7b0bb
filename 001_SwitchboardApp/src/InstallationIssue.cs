using System.Security.Cryptography;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Highlighting;
using Microsoft.Win32;

namespace Switchboard.App
{
    /// <summary>
    /// RequiresInstall separates problems needing an install from those Message only describes.
    /// </summary>
    public sealed record InstallationIssue(string Message, bool RequiresInstall);
}
