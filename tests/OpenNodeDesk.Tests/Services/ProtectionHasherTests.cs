/*
 * Tests ProtectionHasher's salted passphrase hashing and its recovery codes. Create returns a salt
 * and a hash, and Verify and VerifyRecovery check input against them. Blank or malformed stored
 * values must give false rather than an exception.
 */
using OpenNodeDesk.Services;
using Xunit;

namespace OpenNodeDesk.Tests.Services;

public sealed class ProtectionHasherTests
{
    [Fact]
    public void PassphraseVerifiesAndAnotherDoesNot()
    {
        var (salt, hash) = ProtectionHasher.Create("open sesame");

        Assert.True(ProtectionHasher.Verify("open sesame", salt, hash));
        // This differs from the passphrase only in the case of its last letter, so the comparison
        // must be case sensitive.
        Assert.False(ProtectionHasher.Verify("open sesamE", salt, hash));
    }

    [Theory]
    [InlineData("", null)]
    [InlineData("   ", null)]
    [InlineData("not base64!", null)]
    [InlineData(null, "")]
    [InlineData(null, "%%%%")]
    public void BlankOrMalformedSaltOrHashNeverVerifies(string? salt, string? hash)
    {
        // null stands for the value Create made.
        var made = ProtectionHasher.Create("pass");

        // Each row spoils exactly one of the salt and the hash, so a failure points at the value
        // that was spoiled.
        Assert.False(ProtectionHasher.Verify("pass", salt ?? made.Salt, hash ?? made.Hash));
    }

    [Fact]
    public void GeneratedRecoveryCodeVerifiesInLowerCaseAndWithSpaces()
    {
        var code = ProtectionHasher.GenerateRecoveryCode();
        // The normalized form is what gets hashed. VerifyRecovery must therefore normalize its
        // input the same way for the lower-case and spaced variants below to pass.
        var (salt, hash) = ProtectionHasher.Create(ProtectionHasher.NormalizeRecoveryCode(code));

        // No 0, O, 1, I or L, which read alike.
        Assert.Matches("^[A-HJKMNP-Z2-9]{4}(-[A-HJKMNP-Z2-9]{4})+$", code);
        Assert.True(ProtectionHasher.VerifyRecovery(code.ToLowerInvariant(), salt, hash));
        Assert.True(ProtectionHasher.VerifyRecovery(" " + code.Replace("-", " ") + " ", salt, hash));
        // A freshly generated second code must not verify against the first code's hash.
        Assert.False(ProtectionHasher.VerifyRecovery(ProtectionHasher.GenerateRecoveryCode(), salt, hash));
        Assert.Equal("", ProtectionHasher.NormalizeRecoveryCode(null));
    }
}
