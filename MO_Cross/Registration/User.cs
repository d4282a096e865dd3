namespace MO_Cross.Registration
{
    /// <summary>
    /// Пользователь
    /// </summary>
    public class User
    {
        /// <summary>
        /// Имя пользователя (логин)
        /// </summary>
        public string Login { get; set; } = "";
        /// <summary>
        ///пароль
        /// </summary>
        public string Pwd { get; set; } = "";
        /// <summary>
        /// Подтверждение пароля
        /// </summary>
        public string PwdRep { get; set; } = "";
        /// <summary>
        /// Инфо о сотруднике
        /// </summary>
        public UserInfo userInfo { get; set; } = new UserInfo();
        /// <summary>
        /// Администратор
        /// </summary>
        public bool IsAdmin { get; set; }
        /// <summary>
        /// Привилегии текущего залогиненного пользователя
        /// </summary>
        public string Privilege { get; set; } = "";
    }
}
