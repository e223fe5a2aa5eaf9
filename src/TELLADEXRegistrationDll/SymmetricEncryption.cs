namespace TELLADEX 
{
  using System; 
  using System.IO;
  using System.Text; 
  using System.Security.Cryptography;
  
  public class SymmetricEncryption
  {
    private byte[] Key; 
    private byte[] Vector; 
    
    public SymmetricEncryption() 
    { 
    } 
    
    public SymmetricEncryption(string password) 
    { 
      GenerateKey(password); 
    } 
    
    public string Password { set {GenerateKey(value); }}
    
    /// <summary>
    /// SHA-384 gives 48 bytes: the first 32 form the 256 bit key and the last 16 the 128 bit IV.
    /// The same password always yields the same key and IV, so equal plain text encrypts to equal
    /// output.
    /// </summary>
    private void GenerateKey(string password) 
    { 
      SHA384Managed hash = new SHA384Managed(); 
      byte[] hashBytes = hash.ComputeHash(new ASCIIEncoding().GetBytes(password)); 

      Key = new byte[32]; 
      Vector = new byte[16]; 

      Array.Copy(hashBytes, 0, Key, 0, 32); 
      Array.Copy(hashBytes, 32, Vector, 0, 16); 
    } 
    
    public string Encrypt(string plainText, string password) 
    { 
      GenerateKey(password); 
      return Encrypt(plainText); 
    } 
    
    public string Encrypt(string plainText) 
    { 
      // Key is null only when the parameterless constructor was used and Password was never set.
      if (Key == null) 
      { 
        throw new InvalidOperationException("Password must be provided or set."); 
      } 

      // Convert the plainText string into a byte array 
      byte[] plainBytes = new ASCIIEncoding().GetBytes(plainText); 

      // Create the stream. 
      MemoryStream ms = new MemoryStream(); 
      // Create the encoder to write to the stream 
      RijndaelManaged RMCrypto = new RijndaelManaged(); 
      ICryptoTransform encryptor = RMCrypto.CreateEncryptor(Key, Vector); 
      
      CryptoStream encStream = new CryptoStream(ms, encryptor, CryptoStreamMode.Write); 
      // Use the crypto stream to write the byte array to the stream. 
      encStream.Write(plainBytes, 0, plainBytes.Length); 
      // Writes the final padded block; without it the last block would be missing from the output.
      encStream.FlushFinalBlock(); 
      // Close the streams. 
      encStream.Close(); 
      ms.Close(); 

      return Convert.ToBase64String(ms.ToArray()); 
    } 

    public string Decrypt(string encryptedText, string password) 
    { 
      GenerateKey(password); 
      return Decrypt(encryptedText); 
    } 
    
    public string Decrypt(string encryptedText) 
    { 
      if (Key == null) 
      { 
        throw new InvalidOperationException("Password must be provided or set."); 
      } 

      // Convert encrypted text into a byte array 
      byte[] encryptedBytes = Convert.FromBase64String(encryptedText); 

      // Create the stream. 
      RijndaelManaged RMCrypto = new RijndaelManaged(); 
      ICryptoTransform decryptor = RMCrypto.CreateDecryptor(Key, Vector); 
      
      MemoryStream ms = new MemoryStream(encryptedBytes); 
      // Create the decoder to write to the stream 
      CryptoStream decStream = new CryptoStream(ms, decryptor, CryptoStreamMode.Read); 

      // Use the crypto stream to read the byte array from the stream. 
      byte[] tmp = new byte[encryptedBytes.Length]; 
      int len = decStream.Read(tmp, 0, tmp.Length); 
      ms.Close(); 
      decStream.Close(); 

      return new ASCIIEncoding().GetString(tmp, 0, len); 
    } 

  }
}
