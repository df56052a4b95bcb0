/*
 * Checks that StringCipher round-trips a string under one passphrase. Decryption must throw, not
 * return text, for a different passphrase or for empty input.
 */
using System;
using MediaPlayer.Shared.Components.Security;
using Xunit;

namespace MediaPlayer.Tests
{
    public class StringCipherTests
    {
        [Fact]
        public void Decrypt_GivesBackWhatEncryptMade()
        {
            // The sample mixes spaces and a separator, which must come back unchanged.
            var keys = "0123456789abcdef0123456789abcdef || 1234";

            Assert.Equal(keys, StringCipher.Decrypt(StringCipher.Encrypt(keys, "passphrase"), "passphrase"));
        }

        [Fact]
        public void Decrypt_ThrowsForAnotherPassphraseAndForEmptyText()
        {
            var encrypted = StringCipher.Encrypt("secret", "passphrase");

            Assert.ThrowsAny<Exception>(() => StringCipher.Decrypt(encrypted, "another passphrase"));
            Assert.ThrowsAny<Exception>(() => StringCipher.Decrypt("", "passphrase"));
        }
    }
}
