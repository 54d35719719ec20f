/*
 * Tests PasswordGenerator's length clamping and character classes, and the minimum and symbol
 * option of the autofill provider's generator.
 */
using Belrivel.Core;
using Belrivel.Passwords.Tools;
using Belrivel.Passwords.Vault;

namespace Belrivel.Tests.Passwords;

public sealed class PasswordGeneratorTests
{
    private const string LookAlikes = "Il1|O0o`'\";:.,";

    [Fact]
    public void Passwords_keep_the_length_bounds_every_asked_class_and_no_look_alikes()
    {
        // A length of 3 is raised to MinLength, and 500 is cut to MaxLength.
        Assert.Equal(PasswordGenerator.MinLength, PasswordGenerator.Generate(new GeneratorOptions(Length: 3)).Length);
        Assert.Equal(PasswordGenerator.MaxLength, PasswordGenerator.Generate(new GeneratorOptions(Length: 500)).Length);
        // The output is random, so there are 200 runs. Even at length 8, each asked class must
        // appear at least once and no look-alike character may appear.
        for (int i = 0; i < 200; i++)
        {
            var p = PasswordGenerator.Generate(new GeneratorOptions(Length: 8, AvoidLookAlikes: true));
            Assert.Contains(p, char.IsUpper);
            Assert.Contains(p, char.IsLower);
            Assert.Contains(p, char.IsDigit);
            Assert.Contains(p, c => !char.IsLetterOrDigit(c));
            Assert.DoesNotContain(p, LookAlikes.Contains);
        }
        // Positional options: length 20 with upper, lower and symbols off leaves digits only.
        Assert.All(PasswordGenerator.Generate(new GeneratorOptions(20, Upper: false, Lower: false, Symbols: false)), c => Assert.True(char.IsDigit(c)));
        // Nothing asked for still gives a password: lower-case letters.
        Assert.All(PasswordGenerator.Generate(new GeneratorOptions(12, false, false, false, false)), c => Assert.True(char.IsLower(c)));
    }

    [Fact]
    public void The_browser_generator_keeps_its_own_minimum_and_leaves_out_symbols_when_asked()
    {
        // A length of 5 is below VaultGenerateOptions.MinLength and is raised to it; with Symbols
        // off, only letters and digits remain.
        var p = VaultAutofillProvider.CreateDefault().Generate(new VaultGenerateOptions(Length: 5, Symbols: false));
        Assert.Equal(VaultGenerateOptions.MinLength, p.Length);
        Assert.All(p, c => Assert.True(char.IsLetterOrDigit(c)));
    }
}
