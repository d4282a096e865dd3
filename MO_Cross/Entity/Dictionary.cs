/*
 * Shapes for code dictionaries (KBK, OKTMO, OKVED and two budget tables), a record of dictionary
 * versions, a generic filter item, and a search-result row. Almost every property is a nullable
 * string, so any column may be absent on a given row. DictFilterItem pairs a field name and a
 * value with one of three match modes. FindResult carries the result columns as text, numbers
 * included.
 */
using System;
using System.Collections.Generic;

namespace MO_Cross.Entity;

internal class Dictionary
{
}

/// <summary>
/// The only dictionary row with a non-string member: year is an int, so it is 0 when not set.
/// KBKFilter copies all three fields to and from this type.
/// </summary>
public class KBK
{
  public string? kod { get; set; }
  public string? naim { get; set; }
  public int year { get; set; }
}

public class OKTMO
{
  public string? kod { get; set; }
  public string? razdel { get; set; }
  public string? naim { get; set; }
  public string? centrum { get; set; }
  public string? coment { get; set; }
}

public class OKVED
{
  public string? razdel { get; set; }
  public string? kod { get; set; }
  public string? naim { get; set; }
  public string? text { get; set; }
}

public class OKVEDList
{
  public string? id { get; set; }
  public string? name_str { get; set; }
  public string? OKVED { get; set; }
  public string? Kod_str { get; set; }
  public string? nachalo { get; set; }
  public string? konec { get; set; }
  public string? Kod_str1 { get; set; }
  public string? adm { get; set; }
}

/// <summary>
/// RegBudget and FedBudget share KOD, NAIM, REG_BUD, every BUD_* column and OKTMO. RegBudget adds
/// OKATO, and FedBudget adds FED_BUD instead.
/// </summary>
public class RegBudget
{
  public string? OKATO { get; set; }
  public string? KOD { get; set; }
  public string? NAIM { get; set; }
  public string? REG_BUD { get; set; }
  public string? BUD_M_MR { get; set; }
  public string? BUD_M_P { get; set; }
  public string? BUD_M_GO { get; set; }
  public string? BUD_M_DOP { get; set; }
  public string? BUD_M_GD { get; set; }
  public string? BUD_M_VR { get; set; }
  public string? BUD_M_PS { get; set; }
  public string? BUD_DR_REG { get; set; }
  public string? BUD_FFOMS { get; set; }
  public string? BUD_TFOMS { get; set; }
  public string? BUD_FSS { get; set; }
  public string? BUD_PFR { get; set; }
  public string? OKTMO { get; set; }
}

public class FedBudget
{
  public string? KOD { get; set; }
  public string? NAIM { get; set; }
  public string? FED_BUD { get; set; }
  public string? REG_BUD { get; set; }
  public string? BUD_M_MR { get; set; }
  public string? BUD_M_P { get; set; }
  public string? BUD_M_GO { get; set; }
  public string? BUD_M_DOP { get; set; }
  public string? BUD_M_GD { get; set; }
  public string? BUD_M_VR { get; set; }
  public string? BUD_M_PS { get; set; }
  public string? BUD_DR_REG { get; set; }
  public string? BUD_FFOMS { get; set; }
  public string? BUD_TFOMS { get; set; }
  public string? BUD_FSS { get; set; }
  public string? BUD_PFR { get; set; }
  public string? OKTMO { get; set; }
}

/// <summary>
/// Holds one text value per dictionary, named after the three dictionaries that have row types
/// above.
/// </summary>
public class DictVersions
{
  public string? KBK { get; set; }
  public string? OKTMO { get; set; }
  public string? OKVED { get; set; }
}

/// <summary>
/// Members are numbered Equals = 0, StartsWith = 1, Contains = 2 in declaration order, so
/// reordering them changes any stored numeric value.
/// </summary>
public enum DictFilterType
{
  Equals,
  StartsWith,
  Contains
}

public class DictFilterItem
{
  /// <summary>
  /// Field is a name held as text and Value is object, so both numbers and strings fit. Nothing
  /// here checks that the field exists or that the value matches its type.
  /// </summary>
  public string Field { get; set; }
  public object Value { get; set; }
  /// <summary>
  /// An item created without an explicit Type matches by Contains, the broadest of the three modes.
  /// </summary>
  public DictFilterType Type { get; set; } = DictFilterType.Contains;
}

/// <summary>
/// Every value, including the N-prefixed ones, is a nullable string, so figures arrive as formatted
/// text or null. KBK, OKTMO and OKVED sit in front of the document columns.
/// </summary>
public class FindResult
{
  public string? KBK { get; set; }
  public string? OKTMO { get; set; }
  public string? OKVED { get; set; }

  public string? S10100 { get; set; }
  public string? S10200 { get; set; }
  public string? S10300 { get; set; }

  public string? S20200 { get; set; }
  public string? S20300 { get; set; }

  public string? N30100 { get; set; }
  public string? N30110 { get; set; }
  public string? N30120 { get; set; }
  public string? N30130 { get; set; }
  public string? N30140 { get; set; }

  public string? N30200 { get; set; }
  public string? N30210 { get; set; }
  public string? N30220 { get; set; }
  public string? N30230 { get; set; }
  public string? N30240 { get; set; }

  public string? N30300 { get; set; }
  public string? N30310 { get; set; }
  public string? N30320 { get; set; }
  public string? N30340 { get; set; }

  public string? N40100 { get; set; }
  public string? N40110 { get; set; }
  public string? N40120 { get; set; }
  public string? N40130 { get; set; }
  public string? N40140 { get; set; }

  public string? N40200 { get; set; }
  public string? N40300 { get; set; }
  public string? N40400 { get; set; }

  public string? N40600 { get; set; }
  public string? N40610 { get; set; }
  public string? N40620 { get; set; }
  public string? N40630 { get; set; }

  public string? N40700 { get; set; }
  public string? N40710 { get; set; }
  public string? N40720 { get; set; }
  public string? N40730 { get; set; }

  public string? N40800 { get; set; }
  public string? N40810 { get; set; }
  public string? N40820 { get; set; }
  public string? N40830 { get; set; }

  public string? N50000 { get; set; }
  public string? N50100 { get; set; }
  public string? N50200 { get; set; }
  public string? N50300 { get; set; }
  public string? N50400 { get; set; }

  public string? S50500 { get; set; }
  public string? S50700 { get; set; }
  public string? S50800 { get; set; }
  public string? S50900 { get; set; }

  public string? N60000 { get; set; }
  public string? S60100 { get; set; }
  public string? S60200 { get; set; }
  public string? S60300 { get; set; }
  public string? S60400 { get; set; }
  public string? S60500 { get; set; }
  public string? S60600 { get; set; }
  public string? S60700 { get; set; }
  public string? S60800 { get; set; }
  public string? S60900 { get; set; }

  public string? N70000 { get; set; }

}
