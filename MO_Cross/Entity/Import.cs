namespace MO_Cross.Entity;

/// <summary>
/// Has no members.
/// </summary>
internal class Import
{
}

public partial class ImportLog //Журнал загрузки XML в БД
{
    public int? file_id { get; set; } //ID файла
    public string file_path { get; set; } //Путь к файлу
    public string import_data { get; set; } //Дата и время импорта
    public string import_end_date { get; set; } //Дата окончания импорта
    public string import_status { get; set; } //Статус импорта (завершен успешно, выполняется, завершен с ошибками)
    public string file_name { get; set; } //Имя файла
    public string file_size { get; set; } //Размер файла
    public string file_type { get; set; } //Вид документа
    public string? file_year { get; set; } //Год документа
    public string? file_month { get; set; } //Месяц документа
    public string? recipient_name { get; set; } //Код ИФНС
    public string? sender_name { get; set; } //Название отправителя
    public string? sender_phone { get; set; } //Телефон отправителя
    public string? sender_position { get; set; } //Должность отправителя
    public string? sender_fio { get; set; } //Имя отправителя
    /// <summary>
    /// The same column holds either a count or a group number, so check which kind of row it is
    /// before treating it as a count.
    /// </summary>
    public string? docs_count { get; set; } //Количество документов в файле или номер группы
    public string? coalesce { get; set; } //Количество документов в файле, если это файл группы
    public string? group_success_count { get; set; }
    public string? group_error_count { get; set; }
    public string? group_ready_count { get; set; }
    public string? tax_accrued { get; set; } //Сумма начисленных платежей
    public string? tax_received { get; set; } //Сумма полученных платежей
}

public partial class ImportENPLog //Журнал загрузки XML ЗАЧЕТ в БД
{
    public int? file_id { get; set; } //ID файла
    public string file_path { get; set; } //Путь к файлу
    public string import_data { get; set; } //Дата и время импорта
    public string import_end_date { get; set; } //Дата окончания импорта
    public string import_status { get; set; } //Статус импорта (завершен успешно, выполняется, завершен с ошибками)
    public string import_message { get; set; } //Сообщение статуса импорта
    public string file_name { get; set; } //Имя файла
    public string file_type { get; set; } //Вид документа
    public string? request_id { get; set; } //ИдЗапрос
    public string? response_id { get; set; } //ИдОтвет
    public string? message_number { get; set; } //ПорНом
    public string? message_count { get; set; } //КолСообщ
    public string? date_from { get; set; } //Период выгрузки
    public string? date_to { get; set; } //Период выгрузки, ДатаДо
}
