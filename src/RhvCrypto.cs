/*
 * Encrypts a byte buffer under a password and returns salt, nonce and ciphertext as base64
 * strings, either as an Encrypted object for HtmlPackageWriter or as a versioned JSON object from
 * EncryptToJson.
 */
using System;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ByRhinoView.Export
{
  // Optional password wrapper for an already-gzipped .rhv. Derives the key with
  // PBKDF2-SHA256, then encrypts with AES-256-GCM.
  internal static class RhvCrypto
  {
    private const int PBKDF2_ITERATIONS = 200_000;
    private const int SALT_BYTES = 16;
    private const int IV_BYTES = 12;
    private const int KEY_BYTES = 32;
    private const int TAG_BYTES = 16;

    internal sealed class Encrypted
    {
      public string SaltBase64;
      public string IvBase64;
      public string CiphertextBase64;
    }

    public static Encrypted Encrypt(byte[] plain, string password)
    {
      // Salt and nonce are fresh random bytes on every call, so encrypting the same buffer twice
      // with one password gives different output, and each derived key is used with only one
      // nonce.
      byte[] salt = RandomNumberGenerator.GetBytes(SALT_BYTES);
      byte[] iv = RandomNumberGenerator.GetBytes(IV_BYTES);
      byte[] key;
      using (var derive = new Rfc2898DeriveBytes(
          Encoding.UTF8.GetBytes(password), salt, PBKDF2_ITERATIONS, HashAlgorithmName.SHA256))
        key = derive.GetBytes(KEY_BYTES);

      var cipher = new byte[plain.Length];
      var tag = new byte[TAG_BYTES];
      using (var aes = new AesGcm(key))
        aes.Encrypt(iv, plain, cipher, tag);

      // The 16-byte auth tag is appended after the ciphertext.
      var combined = new byte[cipher.Length + tag.Length];
      // GCM output is as long as its input, so n plain bytes give a combined buffer of n + 16
      // bytes.
      Buffer.BlockCopy(cipher, 0, combined, 0, cipher.Length);
      Buffer.BlockCopy(tag, 0, combined, cipher.Length, tag.Length);

      return new Encrypted
      {
        SaltBase64 = Convert.ToBase64String(salt),
        IvBase64 = Convert.ToBase64String(iv),
        CiphertextBase64 = Convert.ToBase64String(combined)
      };
    }

    // Same envelope as written to HTML, as a JSON object.
    public static string EncryptToJson(byte[] plain, string password)
    {
      var enc = Encrypt(plain, password);
      return JsonSerializer.Serialize(new
      {
        v = 1,
        salt = enc.SaltBase64,
        iv = enc.IvBase64,
        data = enc.CiphertextBase64
      });
    }
  }
}
