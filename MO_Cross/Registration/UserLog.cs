using System.Text.Json.Serialization;

namespace MO_Cross.Registration
{
    /// <summary>
    /// Записи пользователей
    /// </summary>

    public class UserLog
    {
        /// <summary>
        /// Имя пользователя
        /// </summary>        
        public string Login { get; set; } = "";
        /// <summary>
        /// Фамилия
        /// </summary>
        public string Fam { get; set; } = "";
        /// <summary>
        /// Имя
        /// </summary>
        public string Name { get; set; } = "";
        /// <summary>
        /// Отчество
        /// </summary>
        public string Otch { get; set; } = "";
        /// <summary>
        /// Телефон
        /// </summary>
        public string Tel { get; set; } = "";
    }
}
