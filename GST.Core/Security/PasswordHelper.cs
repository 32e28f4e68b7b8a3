using System;
using System.Linq;
using System.Security.Cryptography;

namespace GST.Core.Security
{
    /// <summary>
    /// The kinds of character a password rule asks for. Each option has two spellings.
    /// </summary>
    [Flags]
    public enum enOptionsPasswords
    {
        UseNumber = 1, useDigit = 1,
        UseLower = 2, useLowercase = 2,
        UseUpper = 4, useUppercase = 4,
        UseEspecial = 8, useSpecialChar = 8,
        UseDistint = 16, useNotRepeatedChar = 16
    }

    /// <summary>
    /// A password rule: a length, the kinds of character it must contain and whether a character
    /// may follow itself.
    /// </summary>
    public class PasswordHelper
    {
        private readonly enOptionsPasswords options;
        private readonly bool requireEach;
        private readonly int minLength, maxLength;

        /// <summary>
        /// With requireEach every chosen kind must appear; without it a password needs a digit
        /// (when numbers are chosen) and a letter of either case (when a case is chosen), and
        /// other characters only where special ones are chosen.
        /// </summary>
        public PasswordHelper(enOptionsPasswords options, bool requireEach, int minLength, int maxLength)
        {
            this.options = options;
            this.requireEach = requireEach;
            this.minLength = minLength;
            this.maxLength = maxLength;
        }

        /// <summary>
        /// Throws when the password breaks the rule.
        /// </summary>
        public void Validate(string password)
        {
            password = password ?? string.Empty;
            bool digit = password.Any(char.IsDigit), lower = password.Any(char.IsLower), upper = password.Any(char.IsUpper);
            bool special = password.Any(c => !char.IsLetterOrDigit(c));
            string error = null;
            if (password.Length < minLength || password.Length > maxLength)
                error = "La clave debe tener entre " + minLength + " y " + maxLength + " caracteres";
            else if (Has(enOptionsPasswords.UseNumber) && !digit)
                error = "La clave debe contener números";
            else if (requireEach ? (Has(enOptionsPasswords.UseLower) && !lower) || (Has(enOptionsPasswords.UseUpper) && !upper)
                                 : (Has(enOptionsPasswords.UseLower) || Has(enOptionsPasswords.UseUpper)) && !lower && !upper)
                error = "La clave debe contener letras";
            else if (requireEach ? Has(enOptionsPasswords.UseEspecial) && !special : !Has(enOptionsPasswords.UseEspecial) && special)
                error = "La clave no cumple con los caracteres especiales";
            else if (Has(enOptionsPasswords.UseDistint) && Enumerable.Range(1, password.Length - 1).Any(i => password[i] == password[i - 1]))
                error = "La clave no puede repetir un caracter seguido";
            if (error != null) throw new ArgumentException(error);
        }

        /// <summary>
        /// A random password of digits and letters of both cases, none following itself.
        /// </summary>
        public static string GenerateRandomPassword(int length)
        {
            string[] kinds = { "0123456789", "abcdefghijkmnopqrstuvwxyz", "ABCDEFGHJKLMNPQRSTUVWXYZ" };
            char[] password = new char[length];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                byte[] buffer = new byte[8];
                for (int i = 0; i < length; i++)
                {
                    do
                    {
                        rng.GetBytes(buffer);
                        string kind = kinds[i < kinds.Length ? i : buffer[0] % kinds.Length];
                        password[i] = kind[(int)(BitConverter.ToUInt32(buffer, 4) % (uint)kind.Length)];
                    } while (i > 0 && password[i] == password[i - 1]);
                }
            }
            return new string(password);
        }

        private bool Has(enOptionsPasswords option)
        {
            return (options & option) == option;
        }
    }
}
