namespace MO_Cross.Registration
{
    /// <summary>
    /// Информация о пользователе
    /// </summary>
    public class UserInfo
    {
        /// <summary>
        /// Фамилия сотрудника
        /// </summary>
        public string Fam { get; set; } = "";
        /// <summary>
        /// Имя сотрудника
        /// </summary>
        public string Name { get; set; } = "";
        /// <summary>
        /// Отчество сотрудника
        /// </summary>
        public string Otch { get; set; } = "";
        /// <summary>
        /// Должность сотрудника
        /// </summary>
        public string Doljnost { get; set; } = "";
        /// <summary>
        /// Телефон
        /// </summary>
        public string Tel { get; set; } = "";
        /// <summary>
        /// Email
        /// </summary>
        public string Email { get; set; } = "";
    }
}
