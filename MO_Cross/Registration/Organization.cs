namespace MO_Cross.Registration
{
    /// <summary>
    /// Организация
    /// </summary>
    [Serializable]
    public class Organization
    {
        /// <summary>
        /// Наименование организации
        /// </summary>
        public string Naimenovanie { get; set; } = "";
        /// <summary>
        ///ИНН
        /// </summary>
        public string INN { get; set; } = "";
        /// <summary>
        /// КПП
        /// </summary>
        public string KPP { get; set; } = "";
        /// <summary>
        /// ОКАТО
        /// </summary>
        public string OKATO { get; set; } = "";
        /// <summary>
        /// ОКТМО
        /// </summary>
        public string OKTMO { get; set; } = "";
        /// <summary>
        /// ФИО руководителя
        /// </summary>
        public string FIORuk { get; set; } = "";
        /// <summary>
        /// Должность руководителя
        /// </summary>
        public string DolRuk { get; set; } = "";
        /// <summary>
        /// Номер договора
        /// </summary>
        public string NomerDog { get; set; } = "";
        /// <summary>
        /// Дата договора
        /// </summary>
        public string DataDog { get; set; } = "";
        /// <summary>
        /// ФИО контактного лица
        /// </summary>
        public string FIOKontLica { get; set; } = "";
        /// <summary>
        /// Телефон контактного лица
        /// </summary>
        public string TelefonKontLica { get; set; } = "";
        /// <summary>
        /// Адрес электронной почты контактного лица
        /// </summary>
        public string ElAddressKontLica { get; set; } = "";
        /// <summary>
        /// Налоговый орган, от которого получены данные
        /// </summary>
        public string NalOrganPolDan { get; set; } = "";

        /// <summary>
        /// Проверка пустоты элементов записи организации
        /// </summary>
        /// <returns></returns>
        public bool Check()
        {
            // True only when the saved Organization setting is non-empty; the properties of this
            // instance are not read. The setting defaults to empty, so this stays false until an
            // organization has been saved.
            if(string.IsNullOrEmpty(MO_Cross.Properties.OrgSettings.Default.Organization))
                 return false;
            return true;
            }
    }
}
