namespace Metla.Core;

/// <param name="State">
/// the state of the signature, indicating whether it is valid, invalid, unsigned, or untrusted.
/// </param>
/// <param name="Signer">
/// the common name of the signing certificate. This only applies if the <paramref name="State"/> is
/// <see cref="SignatureState.ValidSigned"/> or <see cref="SignatureState.InvalidSigned"/>.
/// Otherwise, this value should be empty.
/// </param>
public sealed record SignatureInfo(SignatureState State, string Signer)
{
    /// <summary>
    /// A <see cref="SignatureInfo"/> denoting the unsigned state.
    /// </summary>
    public static readonly SignatureInfo None = new(Signer: "", State: SignatureState.Unsigned);

    /// <returns>returns true if the file's own signature or its Windows catalog signature is valid.</returns>
    public bool IsValid => State is SignatureState.Valid or SignatureState.CatalogValid;
}
