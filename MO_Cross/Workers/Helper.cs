/*
 * Derives a PBKDF2 password hash and checks whether a string holds only digits.
 */
using System;
using System.Security.Cryptography;

namespace MO_Cross.Workers;

class Helper
{
    static public string HashPassword(string pwd)
    {
        // The fixed salt means equal passwords always give the same 32-byte key, returned as 44
        // Base64 characters.
        Rfc2898DeriveBytes pbkdf2 = new(pwd, System.Text.Encoding.ASCII.GetBytes("SALT_PLACEHOLDER"), 20000);
        byte[] hashBytes = pbkdf2.GetBytes(32);
        string hashPassword = Convert.ToBase64String(hashBytes);
        return hashPassword;
    }

    static public bool StringIsDigits(string s)
    {
        if (s == null) return false;
        foreach (char c in s)
            if (!char.IsDigit(c)) return false;
        return true;
    }
}
