using System;

namespace MO_Cross.Entity;

/// <summary>
/// One offset row taken from ENPResponse. Date is nullable here but not in ENPResponse.
/// </summary>
public class ENP
{
    //ID файла данных
    public int? FileID { get; set; }
    //Наименование Плательщика
    public string Naim { get; set; }
    //ИНН Юрлица
    public string INN { get; set; }
    //КПП Юрлица
    public string KPP { get; set; }
    //Сумма зачета
    public double Summ { get; set; }
    //Дата зачета
    public DateTime? Date { get; set; }
    //ОКТМО
    public string Oktmo { get; set; }
    //ИНН администратора доходов бюджетов
    public string INNAdb { get; set; }
    //КПП администратора доходов бюджетов
    public string KPPAdb { get; set; }
    //КБК
    public string KBK { get; set; }
}
