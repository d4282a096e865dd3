/*
 * Helpers that take the code part of a "code - name" display string, either as plain text or
 * wrapped in single quotes. Null or empty input gives "". When there is no '-', Substring throws,
 * and the exception is logged. The parameter and OKVED helpers then return their input unchanged,
 * while the KBK and status helpers return "".
 */
using MO_Cross.Services;
using System;

namespace MO_Cross.Workers
{
    class Prepare
    {
        public static string prepareParamName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return "";
            }
            string res = name;
            try
            {
                // Keeps the trimmed text before the first '-', so "12 - Name" gives "12".
                res = name.Substring(0, name.IndexOf('-')).Trim();
            }
            catch (Exception ex)
            {
                Services.Logger.Error(ex);
            }
            return res;
        }   // развертка наименований параметров

        public static string prepareKBKElementCode(string code)
        {
            if (string.IsNullOrEmpty(code))
            {
                return "";
            }
            string res = "";
            try
            {
                // Only this exact choice expands to the fixed list of six quoted codes. Any other
                // value gives one quoted prefix, so "03-Name" gives "'03'".
                if (code == "03,04,05-Мест. бюджет")
                {
                    res = "'03','04','05','11','12','13'";
                }
                else
                {
                    res = "'" + code.Substring(0, code.IndexOf('-')).Trim() + "'";
                }
            }
            catch (Exception ex)
            {
                Services.Logger.Error(ex);
            }
            return res;
        }   // развертка элемента КБК

        public static string prepareNPStatus(string code)
        {
            if (string.IsNullOrEmpty(code))
            {
                return "";
            }
            string res = "";
            try
            {
                // The combined choice becomes three quoted codes. Otherwise "01-Name" gives
                // "'01'".
                if (code == "01-ЮЛ + 09-ИП + 13-ФЛ")
                {
                    res = "'01','09','13'";
                }
                else
                {
                    res = "'" + code.Substring(0, code.IndexOf('-')).Trim() + "'";
                }
            }
            catch (Exception ex)
            {
                Services.Logger.Error(ex);
            }
            return res;
        }   // развертка статуса НП

        public static string prepareOkvedCode(string code)
        {
            if (string.IsNullOrEmpty(code))
            {
                return "";
            }
            string res = code;
            try
            {
                // Skips the first two characters and keeps the text up to the first '-'. For
                // "XY12.3-Name" the '-' is at index 6, so Substring(2, 4) gives "12.3". A '-'
                // before index 2, or none at all, makes the length negative, and the input is
                // returned.
                res = code.Substring(2, code.IndexOf('-') - 2).Trim();
            }
            catch (Exception ex)
            {
                Services.Logger.Error(ex);
            }
            return res;
        }   // развертка кода ОКВЭД
    }
}
