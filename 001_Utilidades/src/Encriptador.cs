/*
 * Encrypts and decrypts strings with TripleDES, using the MD5 hash of a key string as the cipher
 * key, ECB mode, PKCS7 padding and Base64 text. Both methods fall back to a static default key
 * when the key argument is null or empty. PassDef changes that default for every later call.
 * Encrypting and decrypting only match when both use the same key string.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Utilidades
{
    public class Encriptador
    {
        /// <summary>
        /// Shared static default key, used whenever a call passes a null or empty key.
        /// </summary>
        private static string PassDefecto = "Keamal_Key39A";
        /// <summary>
        /// Defini una clave por defecto para no pasarla en las funciones si todo encriptado va a ser del mismo modo
        /// </summary>
        /// <param name="pass">Clave de encriptacion</param>
        public static void PassDef(string pass)
        {
            PassDefecto = pass;
        }
        public static string Encriptar(string key, string texto)
        {
            // A null or empty text is returned as is, so an empty string stays empty in both
            // directions.
            if (string.IsNullOrEmpty(texto))
                return texto;
            if (string.IsNullOrEmpty(key))
                key = PassDefecto;
            byte[] hashClave;
            byte[] DatosOriginales = System.Text.Encoding.UTF8.GetBytes(texto);
            MD5CryptoServiceProvider MD5 = new MD5CryptoServiceProvider();
            // MD5 gives 16 bytes, a valid two-part TripleDES key, so any key string works.
            hashClave = MD5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(key));
            MD5.Clear();
            TripleDESCryptoServiceProvider TripleDes = new TripleDESCryptoServiceProvider();
            TripleDes.Key = hashClave;//llave
            TripleDes.Mode = System.Security.Cryptography.CipherMode.ECB;
            TripleDes.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
            // PKCS7 pads to 8-byte blocks: 5 bytes of text become 8 encrypted bytes (12 Base64
            // characters), and 8 bytes become 16.
            byte[] b = TripleDes.CreateEncryptor().TransformFinalBlock(DatosOriginales, 0, DatosOriginales.Length);
            TripleDes.Clear();
            return Convert.ToBase64String(b, 0, b.Length);
        }
        public static string Desencriptar(string key, string textoEncriptado)
        {
            if (string.IsNullOrEmpty(textoEncriptado))
                return textoEncriptado; 
            try
            {
                if (string.IsNullOrEmpty(key))
                    key = PassDefecto;
                // A leading underscore is dropped before Base64 decoding, so "_X" and "X" decrypt
                // the same.
                if (textoEncriptado.StartsWith("_"))
                    textoEncriptado = textoEncriptado.Substring(1);
                byte[] hashClave;
                byte[] datosEncriptados = Convert.FromBase64String(textoEncriptado);
                System.Security.Cryptography.MD5CryptoServiceProvider MD5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
                hashClave = MD5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(key));
                MD5.Clear();
                //CLAVE DE ENCRIPTACION
                TripleDESCryptoServiceProvider TripleDes = new TripleDESCryptoServiceProvider();
                TripleDes.Key = hashClave;
                TripleDes.Mode = System.Security.Cryptography.CipherMode.ECB;
                TripleDes.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
                byte[] b = TripleDes.CreateDecryptor().TransformFinalBlock(datosEncriptados, 0, datosEncriptados.Length);
                TripleDes.Clear();
                return Encoding.UTF8.GetString(b);
            }
            catch (Exception) { }
            // When decoding or decryption throws, the input is returned, without any leading
            // underscore, instead of an error.
            return textoEncriptado; 
        }
    }
}
