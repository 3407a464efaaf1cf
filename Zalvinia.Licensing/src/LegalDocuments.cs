/*
 * Loads the five embedded legal texts by name and hashes them into one agreement digest.
 */
namespace Zalvinia.Licensing;

using System.Text;

/// <summary>Canonical embedded legal documents and their deterministic digest.</summary>
public static class LegalDocuments
{
    public static readonly string[] Names={"EULA","LICENSE-PLANS","PRIVACY","DISCLAIMER","THIRD-PARTY-NOTICES"};
    /// <summary>
    /// Names must stay declared above this property, since static initializers run in order.
    /// Documents are joined in Names order with LF endings, so CRLF copies hash the same.
    /// </summary>
    public static string AgreementDigest{get;}=LicenseTokens.Hash(Encoding.UTF8.GetBytes(
        string.Join("\n",Names.Select(Read))));
    public static string Read(string name)
    {
        if(!Names.Contains(name,StringComparer.Ordinal))throw new ArgumentException("Unknown legal document.");
        using var stream=typeof(LegalDocuments).Assembly.GetManifestResourceStream($"Zalvinia.Legal.{name}.md")??
            throw new InvalidDataException("A required legal document is missing.");
        using var reader=new StreamReader(stream,Encoding.UTF8);
        return reader.ReadToEnd().Replace("\r\n","\n");
    }
}
