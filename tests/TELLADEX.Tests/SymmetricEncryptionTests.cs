/*
 * Checks that text encrypted under a password decrypts back under that same password. The password
 * can be given to the constructor, set on Password, or passed with each call. Encrypting or
 * decrypting with no password at all throws an InvalidOperationException with a fixed message.
 */
using System;
using Xunit;

namespace TELLADEX.Tests
{
    public class SymmetricEncryptionTests
    {
        private const string Text = "TRIAL639012345678901234567 spans more than one block of the cipher.";

        [Fact]
        public void TextComesBackWithTheSamePassword()
        {
            string encrypted = new SymmetricEncryption("secret").Encrypt(Text);
            Assert.NotEqual(Text, encrypted);

            SymmetricEncryption cypher = new SymmetricEncryption();
            cypher.Password = "secret";
            Assert.Equal(Text, cypher.Decrypt(encrypted));
            // A password passed with each call works even when no password is set on the instance.
            Assert.Equal(Text, new SymmetricEncryption().Decrypt(new SymmetricEncryption().Encrypt(Text, "other"), "other"));
        }

        [Fact]
        public void WithoutAPasswordNothingIsEncryptedOrDecrypted()
        {
            SymmetricEncryption cypher = new SymmetricEncryption();
            Assert.Equal("Password must be provided or set.", Assert.Throws<InvalidOperationException>(() => cypher.Encrypt(Text)).Message);
            Assert.Equal("Password must be provided or set.", Assert.Throws<InvalidOperationException>(() => cypher.Decrypt("AAAA")).Message);
        }
    }
}
