/*
 * Fills a debt report workbook from an Excel template and a PostgreSQL query. GenerateReportAsync
 * opens Templates/<reportName>.xlsx and copies the request filters onto the Параметры sheet. For
 * each data sheet it then calls GetReportsDataAsync, which builds one SELECT as text and runs it,
 * and writes the returned DataTable below the template header. Three report names have branches:
 * mo_zadol_ul, with three sheets split by the length of S60500; mo_zadol_kbk, with detail rows
 * plus a totals query; and mo_zadol_month, with debt pivoted into twelve month columns.
 * SumDataTableColumns builds a totals row for two of them. The column order each query returns
 * must match the fixed cell offsets used when writing.
 */
using System.Data;
using MO_Cross.Entity;
using MO_Cross.Services;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace MO_Cross.Workers.Report;

/// <summary>
/// Класс для формирования отчета
/// </summary>
class DebtReportWorker
{
	/// <summary>
	/// Формирование отчета
	/// </summary>
	/// <param name="reportFilter">Данные для формирования отчета</param>
	public static async Task GenerateReportAsync(Entity.Report reportFilter)
	{
		XSSFWorkbook workbook;
		// The template path is relative to the working directory and named after reportName, so a
		// name without a matching .xlsx file throws here. The stream is needed only while the
		// constructor reads the package, and the using block closes it before any cell is written.
		using (var fs = new FileStream($"Templates{Path.DirectorySeparatorChar}{reportFilter.reportName}.xlsx", FileMode.Open, FileAccess.Read))
		{
			workbook = new(fs, false);
		}
		DateTime reportValidDate;
		// The "as of" date is the first day of the month after the chosen period. Month 3 of year
		// Y gives 01.04.Y, and with no month the whole year is meant, so December rolls over to
		// 01.01 of Y+1. Convert.ToInt32 throws on a non-numeric year or month, and a month outside
		// 1..12 makes the DateTime constructor throw.
		if (String.IsNullOrEmpty(reportFilter.reportParam.month))
		{
			reportValidDate = new DateTime(Convert.ToInt32(reportFilter.reportParam.year), 12, 1).AddMonths(1);
		}
		else
		{
			reportValidDate = new DateTime(Convert.ToInt32(reportFilter.reportParam.year), Convert.ToInt32(reportFilter.reportParam.month), 1).AddMonths(1);
		}

		// Each filter goes to a fixed (row, column) cell of the Параметры sheet. GetRow and
		// GetCell return null where the template has no such cell, so these template cells must
		// exist or the call fails with NullReferenceException.
		ISheet parameters = workbook.GetSheet("Параметры");
		parameters.GetRow(1).GetCell(0).SetCellValue("по состоянию на  " + reportValidDate.Date.ToString("dd.MM.yyyy"));
		parameters.GetRow(2).GetCell(2).SetCellValue(reportFilter.reportParam.year);
		parameters.GetRow(2).GetCell(4).SetCellValue(reportFilter.reportParam.month);
		// For mo_zadol_month the month cell is blanked right after being written, so only the year
		// shows, although the month still narrows the query in GetReportsDataAsync.
		if (reportFilter.reportName == "mo_zadol_month")
		{
			parameters.GetRow(2).GetCell(4).SetCellValue("");
		}

		// Optional filters are written only when non-empty; otherwise the template's own content
		// stays in those cells.
		if (!String.IsNullOrEmpty(reportFilter.reportParam.npStatus))
		{
			parameters.GetRow(2).GetCell(7).SetCellValue(reportFilter.reportParam.npStatus);
		}

		if (!String.IsNullOrEmpty(reportFilter.reportParam.npCode))
		{
			parameters.GetRow(3).GetCell(7).SetCellValue(reportFilter.reportParam.npCode);
		}

		if (!String.IsNullOrEmpty(reportFilter.reportParam.INN))
		{
			parameters.GetRow(4).GetCell(2).SetCellValue(reportFilter.reportParam.INN);
		}

		if (!String.IsNullOrEmpty(reportFilter.reportParam.KBK))
		{
			parameters.GetRow(5).GetCell(2).SetCellValue(reportFilter.reportParam.KBK);
		}
		// KBKFilterList shares cell (5,2) with KBK and is written second, so when both are given
		// the joined list wins, for example "A,B" from [A, B]. Count is read directly, so the list
		// must not be null.
		if (reportFilter.reportParam.KBKFilterList.Count > 0)
		{
			parameters.GetRow(5).GetCell(2).SetCellValue(string.Join(",", reportFilter.reportParam.KBKFilterList));
		}

		if (!String.IsNullOrEmpty(reportFilter.reportParam.KBKElementCode))
		{
			parameters.GetRow(6).GetCell(2).SetCellValue(reportFilter.reportParam.KBKElementCode);
		}

		if (!String.IsNullOrEmpty(reportFilter.reportParam.KBKList))
		{
			parameters.GetRow(7).GetCell(2).SetCellValue(reportFilter.reportParam.KBKList);
		}

		if (!String.IsNullOrEmpty(reportFilter.reportParam.OKVED))
		{
			parameters.GetRow(8).GetCell(2).SetCellValue(reportFilter.reportParam.OKVED);
		}

		if (!String.IsNullOrEmpty(reportFilter.reportParam.OKVEDList))
		{
			parameters.GetRow(9).GetCell(2).SetCellValue(reportFilter.reportParam.OKVEDList);
		}

		if (!String.IsNullOrEmpty(reportFilter.reportParam.OKTMO))
		{
			parameters.GetRow(10).GetCell(2).SetCellValue(reportFilter.reportParam.OKTMO);
		}

		if (!String.IsNullOrEmpty(reportFilter.reportParam.OKTMOList))
		{
			parameters.GetRow(11).GetCell(2).SetCellValue(reportFilter.reportParam.OKTMOList);
		}

		if (!String.IsNullOrEmpty(reportFilter.reportParam.isNull))
		{
			parameters.GetRow(12).GetCell(2).SetCellValue(reportFilter.reportParam.isNull);
		}

		// Row 13 holds the generation date from the local clock and the unit label.
		// GetReportsDataAsync also compares that label to choose the divisor for amounts.
		parameters.GetRow(13).GetCell(2).SetCellValue(DateTime.Now.ToString("dd.MM.yyyy"));
		parameters.GetRow(13).GetCell(8).SetCellValue(reportFilter.reportParam.measureUnit);

		// Создание шрифта
		XSSFFont font = (XSSFFont)workbook.CreateFont();
		font.FontHeightInPoints = 8;
		font.FontName = "Arial Cyr";

		XSSFFont headerFont = (XSSFFont)workbook.CreateFont();
		headerFont.IsBold = true;
		headerFont.FontHeightInPoints = 8;
		headerFont.FontName = "Arial Cyr";

		// Создание стиля ячейки с шрифтом
		ICellStyle style = workbook.CreateCellStyle();
		style.BorderBottom = BorderStyle.Thin;
		style.BorderTop = BorderStyle.Thin;
		style.BorderLeft = BorderStyle.Thin;
		style.BorderRight = BorderStyle.Thin;

		// Only style receives headerFont here; the other styles below keep the workbook's default
		// font.
		style.SetFont(headerFont);

		ICellStyle styleStr = workbook.CreateCellStyle();
		styleStr.BorderBottom = BorderStyle.Dotted;
		styleStr.BorderTop = BorderStyle.Dotted;
		styleStr.BorderLeft = BorderStyle.Dotted;
		styleStr.BorderRight = BorderStyle.Dotted;

		ICellStyle styleSumm = workbook.CreateCellStyle();
		styleSumm.BorderBottom = BorderStyle.Thin;
		styleSumm.BorderTop = BorderStyle.Thin;
		styleSumm.BorderLeft = BorderStyle.Thin;
		styleSumm.BorderRight = BorderStyle.Thin;
		// styleSumm is shared by every cell of a totals row. A cell style is one object, so the
		// DataFormat assigned inside the totals loops last is the format all those cells show.
		styleSumm.Alignment = HorizontalAlignment.Center;
		styleSumm.VerticalAlignment = VerticalAlignment.Center;

		// Only mo_zadol_ul fills three data sheets; the other reports fill one. Data sheets are
		// addressed by index starting at 1, so the template must hold them right after index 0.
		int listCount = 1;
		if (reportFilter.reportName == "mo_zadol_ul")
		{
			listCount = 3;
		}

		// isSep and isInt combine into an Excel number format. Separator on with integers gives
		// "#,##0" and with decimals "#,##0.00"; separator off gives "0" or "0.00". Any value other
		// than exactly "Да" counts as no.
		var isSep = reportFilter.reportParam.isSeparator == "Да"? true : false;
		var isInt = reportFilter.reportParam.isInteger == "Да"? "0" : "0.00";

		for (int listNum = 1; listNum <= listCount; listNum++)
		{
			// Row 1, column 0 of each data sheet repeats the as-of caption, so that cell must
			// exist in the template.
			ISheet sheet = workbook.GetSheetAt(listNum);
			sheet.GetRow(1).GetCell(0).SetCellValue("по состоянию на  " + reportValidDate.Date.ToString("dd.MM.yyyy"));
			if (reportFilter.reportName == "mo_zadol_ul")
			{
				// The sheet number goes in as list, which GetReportsDataAsync turns into a length
				// condition on S60500; part is 1 here.
				DataTable resultRep = await GetReportsDataAsync(reportFilter.reportName, listNum, 1, reportFilter);

				// A null or empty result leaves the sheet as the template, with no data, totals or
				// restyling. GetReportsDataAsync returns an empty table when the query fails.
				if (resultRep != null && resultRep.Rows.Count != 0)
				{
					// styleU is a single style object shared by every data cell on this sheet.
					// Each DataFormat assignment below therefore changes the format of all cells
					// already using it, and after the loops the format is the one set for the last
					// column processed.
					ICellStyle styleU = workbook.CreateCellStyle();
					styleU.BorderBottom = BorderStyle.Dotted;
					styleU.BorderTop = BorderStyle.Dotted;
					styleU.BorderLeft = BorderStyle.Dotted;
					styleU.BorderRight = BorderStyle.Dotted;
					styleU.Alignment = HorizontalAlignment.Center;
					styleU.VerticalAlignment = VerticalAlignment.Center;
					for (int rowNum = 0; rowNum < resultRep.Rows.Count; rowNum++)
					{
						// Data starts at sheet row 7 under the template header. Column 0 gets a
						// 1-based running number, and query column n goes to sheet column n+1.
						// CreateRow replaces any row already at that index.
						IRow dataRow = sheet.CreateRow(rowNum + 7);

						dataRow.CreateCell(0).SetCellValue(rowNum + 1);

						for (int colNum = 0; colNum < resultRep.Columns.Count; colNum++)
						{
							// Query columns 0–3 (taxpayer_name, taxpayer_inn, oktmo, okved) are
							// written as text, and from index 4 on they are amounts. This offset
							// matches the select order of the mo_zadol_ul query and colShift
							// below.
							if (colNum >= 4)
							{


								styleU.DataFormat = workbook.CreateDataFormat().GetFormat(isSep? "#,##"+ isInt : isInt);
								ICell cell = dataRow.CreateCell(colNum + 1);

								try
								{
									cell.SetCellType(CellType.Numeric);
									if (resultRep.Rows[rowNum][colNum].ToString().Length > 16 || colNum == 0)
									{
										cell.SetCellValue(resultRep.Rows[rowNum][colNum].ToString());
									}
									else
									{
										cell.SetCellValue(Convert.ToDouble(resultRep.Rows[rowNum][colNum].ToString()));
									}

								}
								catch
								{
									cell.SetCellType(CellType.String);
									cell.SetCellValue(resultRep.Rows[rowNum][colNum].ToString());
								}
								cell.CellStyle = styleU;
							}
							else
							{
								// The text columns set the shared style's format to "0". The next
								// amount column overrides it, and these four columns are restyled
								// with styleT after the totals row is written.
								styleU.DataFormat = workbook.CreateDataFormat().GetFormat("0");
								ICell cell = dataRow.CreateCell(colNum + 1);
								cell.SetCellType(CellType.String);
								cell.SetCellValue(resultRep.Rows[rowNum][colNum].ToString());
								cell.CellStyle = styleU;
							}
						}
					}

					//Суммы
					if (resultRep.Rows.Count > 0)
					{
						// Totals cover query columns from 4 on, and columns 0–3 get empty bordered
						// cells. colSums has one slot per query column and the slots below
						// colShift stay 0, which is why the sum loop starts at colShift.
						int colShift = 4;
						double[] colSums = SumDataTableColumns(resultRep, colShift);
						// LastRowNum is the index of the last existing row. With no template rows
						// past the data, 5 result rows fill rows 7..11 and the totals land in row
						// 12.
						int lastRowIndex = sheet.LastRowNum;

						//Первые колонки итоговой строки оставляем пустыми
						IRow dataRow = sheet.CreateRow(lastRowIndex + 1);
						for (int colNum = 0; colNum < colShift; colNum++)
						{
							ICell cell = dataRow.CreateCell(colNum + 1);
							cell.SetCellType(CellType.String);
							cell.SetCellValue("");
							cell.CellStyle = styleSumm;
						}
						for (int colNum = colShift; colNum < colSums.Length; colNum++)
						{
							// Sum cells use query index plus one, like the data cells, so each
							// total sits under its column.
							styleSumm.DataFormat = workbook.CreateDataFormat().GetFormat(isSep? "#,##"+ isInt : isInt);
							ICell cell = dataRow.CreateCell(colNum + 1);
							try
							{
								cell.SetCellType(CellType.Numeric);
								cell.SetCellValue(colSums[colNum]);
							}
							catch
							{
								cell.SetCellType(CellType.String);
								cell.SetCellValue(colSums[colNum]);
							}
							cell.CellStyle = styleSumm;
						}
					}

					// Устанавливаем формат ячейки и шрифт
					var rowCount = sheet.PhysicalNumberOfRows -1;

					// styleT turns the four text columns into real strings with the "text" format,
					// so codes are not shown as numbers. The loop runs from row 7 to
					// PhysicalNumberOfRows minus one. That count includes template header rows as
					// well as data and totals rows, and missing rows are skipped.
					ICellStyle styleT = workbook.CreateCellStyle();
					styleT.BorderBottom = BorderStyle.Dotted;
					styleT.BorderTop = BorderStyle.Dotted;
					styleT.BorderLeft = BorderStyle.Dotted;
					styleT.BorderRight = BorderStyle.Dotted;
					styleT.WrapText = true;
					styleT.Alignment = HorizontalAlignment.Center;
					styleT.VerticalAlignment = VerticalAlignment.Center;
					styleT.DataFormat = workbook.CreateDataFormat().GetFormat("text");
					for (int i = 7; i < rowCount; i++)
					{
						IRow row = sheet.GetRow(i);
						if (row != null)
						{
							// Each value is read before its cell type changes and written back
							// afterwards, so the cell keeps the same text. Every data and totals
							// row created above has cells 1–4, so GetCell returns a cell here.
							string tax_code = row.GetCell(1)?.ToString();
							string tax_name = row.GetCell(2)?.ToString();
							string tax_inn = row.GetCell(3)?.ToString();
							string tax_okved = row.GetCell(4)?.ToString();

							ICell cell_tax_code = row.GetCell(1);
							ICell cell_tax_name = row.GetCell(2);
							ICell cell_tax_inn = row.GetCell(3);
							ICell cell_tax_okved = row.GetCell(4);

							cell_tax_code.SetCellType(CellType.String);
							cell_tax_name.SetCellType(CellType.String);
							cell_tax_inn.SetCellType(CellType.String);
							cell_tax_okved.SetCellType(CellType.String);

							cell_tax_code.SetCellValue(tax_code);
							cell_tax_name.SetCellValue(tax_name);
							cell_tax_inn.SetCellValue(tax_inn);
							cell_tax_okved.SetCellValue(tax_okved);

							cell_tax_code.CellStyle = styleT;
							cell_tax_name.CellStyle = styleT;
							cell_tax_inn.CellStyle = styleT;
							cell_tax_okved.CellStyle = styleT;
						}
					}

				}
			}

			if (reportFilter.reportName == "mo_zadol_kbk")
			{
				// nxtMonth is the last day of the as-of month: 01.04.Y plus one month is 01.05.Y,
				// and minus one day is 30.04.Y. Both dates go into header row 2 above the debt and
				// paid columns.
				DateTime nxtMonth = reportValidDate.AddMonths(1).AddDays(-1);
				sheet.GetRow(2).GetCell(6).SetCellValue($"Задолженность на {reportValidDate:dd.MM.yyyy}");
				sheet.GetRow(2).GetCell(7).SetCellValue($"Оплачено с {reportValidDate:dd.MM.yyyy} по {nxtMonth:dd.MM.yyyy}");

				// part 1 returns the detail rows; part 2, requested further down, returns the
				// totals line.
				DataTable resultRep = await GetReportsDataAsync(reportFilter.reportName, listNum, 1, reportFilter);

				if (resultRep != null && resultRep.Rows.Count != 0)
				{
					// styleK wraps text and is shared by all detail cells. As with styleU, its
					// DataFormat ends as the last value assigned.
					ICellStyle styleK = workbook.CreateCellStyle();
					styleK.BorderBottom = BorderStyle.Thin;
					styleK.BorderTop = BorderStyle.Thin;
					styleK.BorderLeft = BorderStyle.Thin;
					styleK.BorderRight = BorderStyle.Thin;
					styleK.WrapText = true;
					styleK.Alignment = HorizontalAlignment.Center;
					styleK.VerticalAlignment = VerticalAlignment.Center;
					for (int i = 0; i < resultRep.Rows.Count; i++)
					{
						// Detail rows start at sheet row 3 and keep query column numbers
						// one-to-one, with no running-number column. HeightInPoints = -1 resets
						// each row to the default height.
						IRow dataRow = sheet.CreateRow(i+3);
						dataRow.HeightInPoints = -1;
						for (int colNum = 0; colNum < resultRep.Columns.Count; colNum++)
						{
							// Query columns 0–5 (code, name, INN, KBK group, KBK, NAIM) are text;
							// columns 6–8 hold debt_sum, paid and balance. The group styling below
							// reads cells 6, 7 and 8 by these positions.
							if (colNum >= 6)
							{
								styleK.DataFormat = workbook.CreateDataFormat().GetFormat(isSep? "#,##" + isInt : isInt);
								ICell cell = dataRow.CreateCell(colNum);
								try
								{
									cell.SetCellType(CellType.Numeric);
									if (resultRep.Rows[i][colNum].ToString().Length > 16 || colNum == 0)
									{
										cell.SetCellValue(resultRep.Rows[i][colNum].ToString());
									}
									else
									{
										cell.SetCellValue(Convert.ToDouble(resultRep.Rows[i][colNum].ToString()));
									}

								}
								catch
								{
									cell.SetCellType(CellType.String);
									cell.SetCellValue(resultRep.Rows[i][colNum].ToString());
								}
								cell.CellStyle = styleK;
							}
							else
							{
								ICell cell = dataRow.CreateCell(colNum);
								cell.SetCellType(CellType.String);
								cell.SetCellValue(resultRep.Rows[i][colNum].ToString());
								cell.CellStyle = styleK;
							}
						}
					}

					// PhysicalNumberOfRows counts the header rows plus the rows just written. It
					// bounds the group scan and gives the index where the totals rows are
					// appended, which assumes no gaps in row indices.
					int rowCount = sheet.PhysicalNumberOfRows;

					//стиль для выделения групп по кбк
					XSSFFont headerKBKFont = (XSSFFont)workbook.CreateFont();
					headerKBKFont.IsBold = true;
					headerKBKFont.FontHeightInPoints = 11;
					headerKBKFont.FontName = "Calibri";
					// styleKbkGroup is bold, bordered and centred and uses the amount format. It
					// marks the group-level rows and is reused for every cell of the totals row.
					ICellStyle styleKbkGroup = workbook.CreateCellStyle();
					styleKbkGroup.BorderBottom = BorderStyle.Thin;
					styleKbkGroup.BorderTop = BorderStyle.Thin;
					styleKbkGroup.BorderLeft = BorderStyle.Thin;
					styleKbkGroup.BorderRight = BorderStyle.Thin;
					styleKbkGroup.Alignment = HorizontalAlignment.Center;
					styleKbkGroup.VerticalAlignment = VerticalAlignment.Center;
					styleKbkGroup.SetFont(headerKBKFont);
					styleKbkGroup.DataFormat = workbook.CreateDataFormat().GetFormat(isSep? "#,##" + isInt : isInt);

					// rwGroupCode maps the sheet row where a run starts to the row where it ends.
					// Each row with text in column 2 opens an entry (start equals end) and closes
					// the previous one at i - 1. Rows 3, 4 and 7 qualifying give {3:3, 4:6, 7:7}.
					var rwGroupCode = new Dictionary<int, int>();
					var rwBeginNum = 0;
					for (int i = 3; i < rowCount; i++)
					{
						IRow row = sheet.GetRow(i);
						if (row != null)
						{
							string tax_code = row.GetCell(2)?.ToString();
							string kbk = row.GetCell(3)?.ToString();
							// Column 3 holds kbk_group, which the query fills only on group-level
							// rows, with the first 8 characters of the KBK. An 8-character value
							// therefore marks a group row, and its code and the three amount cells
							// get the bold style. Taxpayer rows and single-KBK rows have an empty
							// column 3.
							if (!string.IsNullOrEmpty(kbk) && kbk.Length == 8)
							{
								ICell cell_kbk = row.GetCell(3);
								ICell cell_debt = row.GetCell(6);
								ICell cell_paid = row.GetCell(7);
								ICell cell_balance = row.GetCell(8);

								cell_kbk.CellStyle = styleKbkGroup;
								cell_debt.CellStyle = styleKbkGroup;
								cell_paid.CellStyle = styleKbkGroup;
								cell_balance.CellStyle = styleKbkGroup;
							}

							// Despite its name, tax_code comes from column 2, where the taxpayer
							// INN is written.
							if (!string.IsNullOrEmpty(tax_code))
							{
								if (rwBeginNum != 0)
								{
									rwGroupCode[rwBeginNum] = i - 1;
								}
								rwGroupCode.Add(i, i);
								rwBeginNum = i;
							}
						}
					}

					DataTable resultRep2 = await GetReportsDataAsync(reportFilter.reportName, listNum, 2, reportFilter);
					for (int i = 0; i < resultRep2.Rows.Count; i++)
					{
						IRow dataRow = sheet.CreateRow(i + rowCount);
						for (int colNum = 0; colNum < resultRep2.Columns.Count; colNum++)
						{
							ICell cell = dataRow.CreateCell(colNum);
							try
							{
								cell.SetCellType(CellType.Numeric);
								if (resultRep2.Rows[i][colNum].ToString().Length > 16 || colNum == 0)
								{
									cell.SetCellValue(resultRep2.Rows[i][colNum].ToString());
								}
								else
								{
									cell.SetCellValue(Convert.ToDouble(resultRep2.Rows[i][colNum].ToString()));
								}

							}
							catch
							{
								cell.SetCellType(CellType.String);
								cell.SetCellValue(resultRep2.Rows[i][colNum].ToString());
							}
							cell.CellStyle = styleKbkGroup;
						}
					}
				}
			}

			if (reportFilter.reportName == "mo_zadol_month")
			{
				// Row 3, column 5 shows the year, and ?? writes an empty string when year is null.
				sheet.GetRow(3).GetCell(5).SetCellValue(reportFilter.reportParam.year ?? "");
				DataTable resultRep = await GetReportsDataAsync(reportFilter.reportName, listNum, 1, reportFilter);

				if (resultRep != null && resultRep.Rows.Count != 0)
				{
					ICellStyle styleK = workbook.CreateCellStyle();
					styleK.BorderBottom = BorderStyle.Thin;
					styleK.BorderTop = BorderStyle.Thin;
					styleK.BorderLeft = BorderStyle.Thin;
					styleK.BorderRight = BorderStyle.Thin;
					styleK.WrapText = true;
					styleK.Alignment = HorizontalAlignment.Center;
					styleK.VerticalAlignment = VerticalAlignment.Center;
					for (int rowNum = 0; rowNum < resultRep.Rows.Count; rowNum++)
					{
						// Month data starts at sheet row 6 with a running number in column 0.
						// Query column n goes to sheet column n+1, so inn sits in column 1.
						IRow dataRow = sheet.CreateRow(rowNum + 6);
						ICell cell = dataRow.CreateCell(0);
						cell.SetCellValue(rowNum + 1);
						cell.CellStyle = styleK;
						for (int colNum = 0; colNum < resultRep.Columns.Count; colNum++)
						{

							styleK.DataFormat = workbook.CreateDataFormat().GetFormat(isSep? "#,##" + isInt : isInt);
							ICell cell1 = dataRow.CreateCell(colNum + 1);

							try
							{
								cell1.SetCellType(CellType.Numeric);
								if (resultRep.Rows[rowNum][colNum].ToString().Length > 16 || colNum == 0)
								{
									cell1.SetCellValue(resultRep.Rows[rowNum][colNum].ToString());
								}
								else
								{
									cell1.SetCellValue(Convert.ToDouble(resultRep.Rows[rowNum][colNum].ToString()));
								}

							}
							catch
							{
								cell1.SetCellType(CellType.String);
								cell1.SetCellValue(resultRep.Rows[rowNum][colNum].ToString());
							}
							cell1.CellStyle = styleK;
						}
					}

					//Суммы
					if (resultRep.Rows.Count > 0)
					{
						// Totals start at query column 4, the first monthly amount (debt_1_sum),
						// while inn, naim, kbk and NAIM get blank bordered cells. debt_3_sum is
						// query column 6, so values 100 and 250 give 350 in sheet column 7.
						int colShift = 4;
						double[] colSums = SumDataTableColumns(resultRep, colShift);
						int lastRowIndex = sheet.LastRowNum;

						//Первые колонки итоговой строки оставляем пустыми
						IRow dataRow = sheet.CreateRow(lastRowIndex + 1);
						for (int colNum = 0; colNum < colShift; colNum++)
						{
							ICell cell = dataRow.CreateCell(colNum + 1);
							cell.SetCellType(CellType.String);
							cell.SetCellValue("");
							cell.CellStyle = styleSumm;
						}
						for (int colNum = colShift; colNum < colSums.Length; colNum++)
						{
							styleSumm.DataFormat = workbook.CreateDataFormat().GetFormat(isSep? "#,##" + isInt : isInt);
							ICell cell = dataRow.CreateCell(colNum + 1);
							try
							{
								cell.SetCellType(CellType.Numeric);
								cell.SetCellValue(colSums[colNum]);
							}
							catch
							{
								cell.SetCellType(CellType.String);
								cell.SetCellValue(colSums[colNum]);
							}
							cell.CellStyle = styleSumm;

						}
					}

					// Устанавливаем формат ячейки и шрифт
					var rowCount = sheet.PhysicalNumberOfRows;

					// Only sheet column 0, the running number, is rewritten as text with styleT,
					// for all physical rows from 6. The totals row never created a cell 0, so the
					// null check skips it.
					ICellStyle styleT = workbook.CreateCellStyle();
					styleT.BorderBottom = BorderStyle.Thin;
					styleT.BorderTop = BorderStyle.Thin;
					styleT.BorderLeft = BorderStyle.Thin;
					styleT.BorderRight = BorderStyle.Thin;
					styleT.WrapText = true;
					styleT.Alignment = HorizontalAlignment.Center;
					styleT.VerticalAlignment = VerticalAlignment.Center;
					styleT.DataFormat = workbook.CreateDataFormat().GetFormat("text");
					for (int i = 6; i < rowCount; i++)
					{
						IRow row = sheet.GetRow(i);
						if (row != null)
						{
							var cell = row.GetCell(0);
							if (cell != null)
							{
								string naim = cell.ToString();
								cell.SetCellType(CellType.String);
								cell.SetCellValue(naim);
								cell.CellStyle = styleT;
							}
						}
					}
				}
			}
		}

		// EvaluateAll recalculates every formula in the workbook, so the stored results reflect
		// the inserted rows when a reader shows cached values.
		new XSSFFormulaEvaluator(workbook).EvaluateAll();
		var outfilename = reportFilter.outputPath;
		if (!File.Exists(outfilename))
		{
			File.Delete(outfilename);
		}
		// FileMode.Create creates the file or truncates an existing one, and the using declaration
		// closes the stream when the method returns, after Write.
		using var fsm = new FileStream(outfilename, FileMode.Create, FileAccess.Write);
		workbook.Write(fsm, false);
		await Task.CompletedTask;
	}

	/// <summary>
	/// Builds one SELECT as text for reportName and runs it through PgSQLWorker, returning the
	/// rows. list picks the sheet, used by mo_zadol_ul, and part picks detail or totals, used by
	/// mo_zadol_kbk. Filter values are escaped or prepared first and then spliced into the text,
	/// while year and month are interpolated as given. An unknown reportName leaves the query text
	/// empty.
	/// </summary>
	private static async Task<DataTable> GetReportsDataAsync(string reportName, int list, int part, Entity.Report reportFilter)
	{

		// dt_result starts as an empty table, so callers get zero rows rather than null when the
		// query throws.
		DataTable dt_result = new();
		var stQuery = "";

		// These values end up between single quotes in the SQL, so they pass through
		// EscapeSqlLiteral, which turns a'b into a''b. Most of them first go through a Prepare
		// method, and its output is what gets escaped.
		var prmINN = EscapeSqlLiteral(reportFilter.reportParam.INN);
		var prmKBK = EscapeSqlLiteral(Prepare.prepareParamName(reportFilter.reportParam.KBK));
		var prmOKTMO = EscapeSqlLiteral(Prepare.prepareParamName(reportFilter.reportParam.OKTMO));
		var prmOKVED = EscapeSqlLiteral(Prepare.prepareOkvedCode(reportFilter.reportParam.OKVED));
		var prmOKVEDList = EscapeSqlLiteral(Prepare.prepareParamName(reportFilter.reportParam.OKVEDList));

		var prmKBKList = EscapeSqlLiteral(Prepare.prepareParamName(reportFilter.reportParam.KBKList));
		// prmKBKElement and prmNPStatus are placed as-is inside in (...) lists below, so whatever
		// Prepare returns becomes SQL list text.
		var prmKBKElement = Prepare.prepareKBKElementCode(reportFilter.reportParam.KBKElementCode);
		var prmNPCode = EscapeSqlLiteral(Prepare.prepareParamName(reportFilter.reportParam.npCode));
		var prmNPStatus = Prepare.prepareNPStatus(reportFilter.reportParam.npStatus);


		// valUnit divides every amount in SQL. "Тыс. рублей" gives 1000, so 12345.6 becomes 12.35
		// with two decimals, or 12 when valInt is 0; any other label leaves amounts unscaled.
		// valNull true keeps mo_zadol_month rows whose twelve months are all zero.
		var valUnit = reportFilter.reportParam.measureUnit == "Тыс. рублей" ? 1000 : 1;
		var valInt = reportFilter.reportParam.isInteger == "Да" ? 0 : 2;
		var valNull = reportFilter.reportParam.isNull == "Да" ? true : false;

		// prmNP lists the allowed lengths of S60500 for the mo_zadol_ul filter. It starts with 0,
		// gains 10 when the prepared status text contains "01" and 12 when it contains "09", so
		// both give "0,10,12". Contains is a substring test on that text.
		var prmNP = "0";

		if (prmNPStatus.Contains("01"))
		{
			prmNP += ",10";
		}

		if (prmNPStatus.Contains("09"))
		{
			prmNP += ",12";
		}


		// Each item is escaped, quoted and followed by a comma, and [..^1] then drops the final
		// comma, so [X, Y] gives 'X','Y'. An empty list leaves the string empty, which turns the
		// matching SQL condition off.
		string prmKBKFilter = "";
		if (reportFilter.reportParam.KBKFilterList.Count > 0)
		{
			foreach (var prmKBKFilter_item in reportFilter.reportParam.KBKFilterList)
			{
				prmKBKFilter = prmKBKFilter + "'" + EscapeSqlLiteral(prmKBKFilter_item) + "',";
			}
			prmKBKFilter = prmKBKFilter[..^1];
		}

		// The same construction builds the codes to exclude through not in (...).
		string prmKBKIgnoreFilter = "";
		if (reportFilter.reportParam.IgnoreKBKFilterList.Count > 0)
		{
			foreach (var prmKBKIgnoreFilter_item in reportFilter.reportParam.IgnoreKBKFilterList)
			{
				prmKBKIgnoreFilter = prmKBKIgnoreFilter + "'" + EscapeSqlLiteral(prmKBKIgnoreFilter_item) + "',";
			}
			prmKBKIgnoreFilter = prmKBKIgnoreFilter[..^1];
		}
		if (reportName == "mo_zadol_ul")
		{
			// mainCodeSF is a derived table of bc_kls rows with empty S20300. Each row carries
			// three factors looked up for its S60700 code and the report year, each divided by
			// 100. fed_bud defaults to 100, a factor of 1. reg_bud tries reg_budget for the code
			// and OKTMO, then fed_budget, then the first reg_budget row for the code, and defaults
			// to 80. local_bud follows the same chain over the summed bud_m_* columns and defaults
			// to 20.
			string mainCodeSF = $" (select * "+
							$" , coalesce ((select b.fed_bud from mo_dict.fed_budget b where b.kod = \"S60700\" and b.year = {reportFilter.reportParam.year} limit 1),100)/100 fed_bud "+
							" , coalesce ("+
													$" (select b.reg_bud from mo_dict.reg_budget b where b.kod = \"S60700\" and OKTMO = \"S60800\" and b.year = {reportFilter.reportParam.year} limit 1),"+
													$" (select b.reg_bud from mo_dict.fed_budget b where b.kod = \"S60700\" and b.year = {reportFilter.reportParam.year} limit 1),"+
													$" (select b.reg_bud from mo_dict.reg_budget b where b.kod = \"S60700\" and b.year = {reportFilter.reportParam.year} order by \"S60800\" limit 1),"+
													"80)/100 reg_bud"+
																			$" ,coalesce ("+
													$" (select b.bud_m_mr + b.bud_m_go + b.bud_m_gd + b.bud_m_vr + b.bud_m_p + b.bud_m_ps + b.bud_m_dop from mo_dict.reg_budget b where b.kod = \"S60700\" and OKTMO = \"S60800\" and b.year = {reportFilter.reportParam.year} limit 1),"+
													$" (select b.bud_m_mr + b.bud_m_go + b.bud_m_gd + b.bud_m_vr + b.bud_m_p + b.bud_m_ps + b.bud_m_dop from mo_dict.fed_budget b where b.kod = \"S60700\" and b.year = {reportFilter.reportParam.year} limit 1) ,"+
													$" (select b.bud_m_mr + b.bud_m_go + b.bud_m_gd + b.bud_m_vr + b.bud_m_p + b.bud_m_ps + b.bud_m_dop from mo_dict.reg_budget b where b.kod = \"S60700\" and b.year = {reportFilter.reportParam.year} order by \"S60800\" limit 1),"+
													"20)/100 local_bud"+
											" from mo_data.bc_kls "+
											" where \"S20300\" = '') ";

			// This is the grouped select list. Per taxpayer it sums raw N70000 as debt_sum and
			// adds the factor-weighted amounts into category columns. A category is chosen by the
			// two characters at positions 12–13 of S60700, by regex (~) or LIKE prefixes, by
			// explicit code lists, or by an exists check on the budget tables for the same year.
			// The outer query fixes the output order.
			string strSelectTable = $" \"S60400\" taxpayer_name"+
									$" ,\"S60500\" taxpayer_inn"+
									$" ,\"S60800\" oktmo"+
									$" ,\"S60900\" okved"+
									$" ,'' debt_type"+
									$" ,sum(\"N70000\") debt_sum"+
									$" ,sum(case when SUBSTRING(\"S60700\", 12, 2) in ('01') "+
									$" 	then \"N70000_fed\" else 0 end) AS fed_sum"+
									$" ,sum(case when\"S60700\" in ('18210214010061001160','18210214010061002160','18210214010061003160','18210214010061004160','18210214010061005160','18210214010061101160','18210214010061105160','18210214010062101160','18210214010062201160','18210214010064000160','18210214020061001160','18210214020061101160','18210214020064000160','18210214030081001160','18210214030081002160','18210214030084000160')"+
									$" 	then \"N70000_fed\" else 0 end) AS strach_before_2023"+
									$" ,sum(case when\"S60700\" in ('18210201000011000160','18210202000011000160','18210203000011000160')"+
									$" 	then \"N70000_fed\" else 0 end) AS strach_after_2023"+
									$" ,sum(case when\"S60700\" ~ '^18210[34]01'"+
									$" 	then \"N70000_fed\" else 0 end) AS debt_nds"+
									$" ,sum(case when SUBSTRING(\"S60700\", 12, 2) in ('01') and (\"S60700\" ~ '^182106020[12]' or \"S60700\" ~ '^1821060401[12]' or \"S60700\" ~ '^1821060603[123]')"+
									$" 	then \"N70000_fed\" else 0 end) AS fed_debt"+
									$" ,sum(case when SUBSTRING(\"S60700\", 12, 2) in ('02') or exists (select b.fed_bud from mo_dict.fed_budget b where b.kod = \"S60700\" and b.year = {reportFilter.reportParam.year} and b.reg_bud > 0 limit 1)"+
									$" 	then \"N70000_reg\" else 0 end)  AS reg_sum"+
									$" ,sum(case when SUBSTRING(\"S60700\", 12, 2) in ('02') and \"S60700\" ~ '^18210101'"+
									$" 	then \"N70000_reg\" else 0 end)  AS prib_org"+
									$" ,sum(case when SUBSTRING(\"S60700\", 12, 2) in ('02') and \"S60700\" ~ '^18210602'"+
									$" 	then \"N70000_reg\" else 0 end) AS im_org"+
									$" ,sum(case when SUBSTRING(\"S60700\", 12, 2) in ('02') and \"S60700\" ~ '^18210904' "+
									$" 	then \"N70000_reg\" else 0 end) AS im_pred"+
									$" ,sum(case when SUBSTRING(\"S60700\", 12, 2) in ('02') and \"S60700\" ~ '^18210604' "+
									$" 	then \"N70000_reg\" else 0 end) AS transport"+
									$" ,sum(case when\"S60700\" like '18210102%'"+
									$" 	then \"N70000_reg\" else 0 end) AS reg_debt_ndfl"+
									$" ,sum(case when SUBSTRING(\"S60700\", 12, 2) in ('03','04','05') or exists (select b.fed_bud from mo_dict.fed_budget b where b.kod = \"S60700\" and b.year = {reportFilter.reportParam.year} and b.bud_m_mr + b.bud_m_go + b.bud_m_gd + b.bud_m_vr + b.bud_m_p + b.bud_m_ps + b.bud_m_dop > 0 limit 1)"+
									$" 	then \"N70000_local\" else 0 end)  AS local_sum"+
									$" ,sum(case when SUBSTRING(\"S60700\", 12, 2) in ('03','04','05') and \"S60700\" ~ '^18210601'  "+
									$" 	then \"N70000_local\" else 0 end) AS im_fiz"+
									$" ,sum(case when SUBSTRING(\"S60700\", 12, 2) in ('03','04','05') and (\"S60700\" ~ '^18210606' or \"S60700\" ~ '^18210904')"+
									$" 	then \"N70000_local\" else 0 end) AS zem"+
									$" ,sum(case when SUBSTRING(\"S60700\", 12, 2) in ('03','04','05') and \"S60700\" ~ '^1821090701[123]' "+
									$" 	then \"N70000_local\" else 0 end) AS rekl"+
									$" ,sum(case when\"S60700\" like '18210102%'"+
									$" 	then \"N70000_local\" else 0 end) AS local_debt_ndfl"+
									$" ";

			// filtra narrows by the length of S60500. With a status given, only lengths in prmNP
			// are kept; sheet 2 adds length 10 and sheet 3 length 12, while sheet 1 adds nothing.
			// The conditions combine with and.
			string filtra = "";
			if (!string.IsNullOrEmpty(prmNPStatus))
			{
				filtra = " and length(a.\"S60500\") in (" + prmNP + ")";
			}

			if (list == 2)
			{
				filtra = filtra + " and length(a.\"S60500\") = 10";
			}

			if (list == 3)
			{
				filtra = filtra + " and length(a.\"S60500\") = 12";
			}



			// subQuery multiplies N70000 by each factor and joins file_info to keep files of the
			// report year, and of the month when one is set. It drops rows with empty S60500, adds
			// each non-empty filter as an and condition, then groups by name, INN, OKTMO and
			// OKVED. An OKVED of "0" matches exactly, and any other value matches by prefix.
			// prmOKVEDList keeps rows whose S60900, with dots removed, lies between that entry's
			// nachalo and konec.
			string subQuery = $"\r\n"+
								$"								(	SELECT {strSelectTable} "+
								$"									 FROM  (" +
								$"										SELECT \"S60400\",\"S60500\",\"S60700\",\"S60800\",\"S60900\",\"N70000\" " +
								$"											,\"N70000\"  * fed_bud as \"N70000_fed\",\"N70000\"  * reg_bud as \"N70000_reg\",\"N70000\"  * local_bud as \"N70000_local\"" +
								$"										FROM  {mainCodeSF} a join mo_data.file_info f on a.file_id = f.file_id where f.file_year = {reportFilter.reportParam.year} {(String.IsNullOrEmpty(reportFilter.reportParam.month)?"": " and f.file_month = "+reportFilter.reportParam.month+" ")}" +
								$"											and coalesce(\"S60500\",'') != ''" +
								$"											{(string.IsNullOrEmpty(prmINN) ? "" : " and a.\"S60500\"='" + prmINN + "' ")}" +
								$"											{(string.IsNullOrEmpty(prmOKTMO) ? "" : " and a.\"S60800\"='" + prmOKTMO + "' ")}" +
								$"											{(string.IsNullOrEmpty(prmKBK) ? "" : " and a.\"S60700\"='" + prmKBK + "' ")}" +
								$"											{(string.IsNullOrEmpty(prmKBKFilter) ? "" : " and a.\"S60700\" in (" + prmKBKFilter + ") ")}" +
								$"											{(string.IsNullOrEmpty(prmKBKIgnoreFilter) ? "" : " and a.\"S60700\" not in (" + prmKBKIgnoreFilter + ") ")}" +
								$"											{(string.IsNullOrEmpty(prmKBKList) ? "" : " and a.\"S60700\" in (select KBK from mo_dict.listkbk2 k2 where k2.idParent = '" + prmKBKList + "') ")}" +
								$"											{(string.IsNullOrEmpty(prmOKVED) ? "" : (prmOKVED == "0" ? " and a.\"S60900\" = '0' " : " and a.\"S60900\" like '" + prmOKVED + "%' "))}" +
								$"											{(string.IsNullOrEmpty(prmOKVEDList) ? "" : " and exists (select * from mo_dict.okved o where o.okved = '" + prmOKVEDList + "' and replace(a.\"S60900\",'.','') >= o.nachalo and replace(a.\"S60900\",'.','')<=o.konec ) ")}" +
								$"											{(string.IsNullOrEmpty(prmNPCode) ? "" : " and a.\"S10300\"='" + prmNPCode + "' ")}" +
								$"											{(string.IsNullOrEmpty(prmNPStatus) ? "" : " and a.\"S10200\" in (" + prmNPStatus + ") ")}" +
								$"											{(string.IsNullOrEmpty(prmKBKElement) ? "" : " and SUBSTRING(a.\"S60700\",12,2) in (" + prmKBKElement + ") ")}" +
								$"											{(string.IsNullOrEmpty(filtra) ? "" : filtra)}" +
								$"										) t 			" +
								$"									GROUP BY \"S60400\",\"S60500\",\"S60800\",\"S60900\" ) t\r\n"+
								$"				";

			// Every total is divided by valUnit, rounded, and null becomes 0. The result has four
			// text columns followed by seventeen amounts, ordered by taxpayer name.
			// GenerateReportAsync treats columns from index 4 as amounts, so new amount columns
			// must come after okved.
			stQuery = $" SELECT taxpayer_name,taxpayer_inn,oktmo,okved,coalesce(ROUND(debt_sum/{valUnit},{valInt}),0) debt_sum\r\n"+
					$"								,coalesce(ROUND(fed_sum/{valUnit},{valInt}),0) fed_sum\r\n"+
					$"								,coalesce(ROUND(strach_before_2023/{valUnit},{valInt}),0) strach_before_2023\r\n"+
					$"								,coalesce(ROUND(strach_after_2023/{valUnit},{valInt}),0) strach_after_2023\r\n"+
					$"								,coalesce(ROUND(debt_nds/{valUnit},{valInt}),0) debt_nds\r\n"+
					$"								,coalesce(ROUND(fed_debt/{valUnit},{valInt}),0) fed_debt\r\n"+
					$"								,coalesce(ROUND(reg_sum/{valUnit},{valInt}),0) reg_sum\r\n"+
					$"								,coalesce(ROUND(prib_org/{valUnit},{valInt}),0) prib_org\r\n"+
					$"								,coalesce(ROUND(im_org/{valUnit},{valInt}),0) im_org\r\n"+
					$"								,coalesce(ROUND(im_pred/{valUnit},{valInt}),0) im_pred\r\n"+
					$"								,coalesce(ROUND(transport/{valUnit},{valInt}),0) transport\r\n"+
					$"								,coalesce(ROUND(reg_debt_ndfl/{valUnit},{valInt}),0) reg_debt_ndfl\r\n"+
					$"								,coalesce(ROUND(local_sum/{valUnit},{valInt}),0) local_sum\r\n"+
					$"								,coalesce(ROUND(im_fiz/{valUnit},{valInt}),0) im_fiz\r\n"+
					$"								,coalesce(ROUND(zem/{valUnit},{valInt}),0) zem\r\n"+
					$"								,coalesce(ROUND(rekl/{valUnit},{valInt}),0) rekl\r\n"+
					$"								,coalesce(ROUND(local_debt_ndfl/{valUnit},{valInt}),0) local_debt_ndfl\r\n"+
					$"                        FROM {subQuery} \r\n"+
					$"						ORDER BY taxpayer_name\r\n"+
					$"                        ";
		}

		if (reportName == "mo_zadol_kbk")
		{
			// This repeats the as-of computation of GenerateReportAsync, the first day of the
			// month after the period. Its year and month select the mo_enp.enp payments counted as
			// paid.
			DateTime date = String.IsNullOrEmpty(reportFilter.reportParam.month)
				? new DateTime(Convert.ToInt32(reportFilter.reportParam.year), 12, 1).AddMonths(1)
				: new DateTime(Convert.ToInt32(reportFilter.reportParam.year), Convert.ToInt32(reportFilter.reportParam.month), 1).AddMonths(1);
			int intYear = date.Year;
			int intMonth = date.Month;

			// Here the bc_kls rows with empty S20300 are used without any budget weighting.
			string mainCodeSF = $" (select * from mo_data.bc_kls where \"S20300\" = '') ";

			// mainCode unions two column sets of the same rows into one shape:
			// S60400/S60500/S60800/N70000/S60700 and S50500/S50700/S50900/N60000/S50800. kbk_group
			// is the first 8 characters of the code. Both halves apply the same filters on their
			// own columns, except that the second has no OKVED filters. Its status condition only
			// tests whether '13' is in the status list, which keeps or drops that whole half.
			// union all keeps duplicates.
			string mainCode = $"\r\n" +
								$"				(SELECT \"S60400\" taxpayer_name,\"S60500\" inn,\"S60800\" oktmo,\"N70000\" debt,\"S10300\" code,\"S60700\" kbk,substring(\"S60700\",1,8) kbk_group\r\n" +
								$"							FROM  {mainCodeSF} a join mo_data.file_info f on a.file_id = f.file_id where f.file_year = {reportFilter.reportParam.year} {(String.IsNullOrEmpty(reportFilter.reportParam.month) ? "" : " and f.file_month = " + reportFilter.reportParam.month + " ")}" +
								$"								and coalesce(\"S60500\",'') != ''and coalesce(\"S60700\",'') != '' " +
								$"								{(string.IsNullOrEmpty(prmINN) ? "" : " and a.\"S60500\"='" + prmINN + "' ")}" +
								$"								{(string.IsNullOrEmpty(prmOKTMO) ? "" : " and a.\"S60800\"='" + prmOKTMO + "' ")}" +
								$"								{(string.IsNullOrEmpty(prmKBK) ? "" : " and a.\"S60700\"='" + prmKBK + "' ")}" +
								$"								{(string.IsNullOrEmpty(prmKBKFilter) ? "" : " and a.\"S60700\" in (" + prmKBKFilter + ") ")}" +
								$"								{(string.IsNullOrEmpty(prmKBKIgnoreFilter) ? "" : " and a.\"S60700\" not in (" + prmKBKIgnoreFilter + ") ")}" +
								$"								{(string.IsNullOrEmpty(prmKBKList) ? "" : " and a.\"S60700\" in (select KBK from mo_dict.listkbk2 k2 where k2.idParent = '" + prmKBKList + "') ")}" +
								$"								{(string.IsNullOrEmpty(prmOKVED) ? "" : (prmOKVED == "0" ? " and a.\"S60900\" = '0' " : " and a.\"S60900\" like '" + prmOKVED + "%' "))}" +
								$"								{(string.IsNullOrEmpty(prmOKVEDList) ? "" : " and exists (select * from mo_dict.okved o where o.okved = '" + prmOKVEDList + "' and replace(a.\"S60900\",'.','') >= o.nachalo and replace(a.\"S60900\",'.','')<=o.konec ) ")}" +
								$"								{(string.IsNullOrEmpty(prmNPCode) ? "" : " and a.\"S10300\"='" + prmNPCode + "' ")}" +
								$"								{(string.IsNullOrEmpty(prmNPStatus) ? "" : " and a.\"S10200\" in (" + prmNPStatus + ") ")}" +
								$"								{(string.IsNullOrEmpty(prmKBKElement) ? "" : " and SUBSTRING(a.\"S60700\",12,2) in (" + prmKBKElement + ") ")}" +
								"							union all" +
								$"\r\n" +
								$"				SELECT \"S50500\" taxpayer_name,\"S50700\" inn,\"S50900\" oktmo,\"N60000\" debt,\"S10300\" code,\"S50800\" kbk,substring(\"S50800\",1,8) kbk_group\r\n" +
								$"							FROM  {mainCodeSF} a join mo_data.file_info f on a.file_id = f.file_id where f.file_year = {reportFilter.reportParam.year} {(String.IsNullOrEmpty(reportFilter.reportParam.month) ? "" : " and f.file_month = " + reportFilter.reportParam.month + " ")}" +
								$"								and coalesce(\"S50700\",'') != ''and coalesce(\"S50800\",'') != '' " +
								$"								{(string.IsNullOrEmpty(prmINN) ? "" : " and a.\"S50700\"='" + prmINN + "' ")}" +
								$"								{(string.IsNullOrEmpty(prmOKTMO) ? "" : " and a.\"S50900\"='" + prmOKTMO + "' ")}" +
								$"								{(string.IsNullOrEmpty(prmKBK) ? "" : " and a.\"S50800\"='" + prmKBK + "' ")}" +
								$"								{(string.IsNullOrEmpty(prmKBKFilter) ? "" : " and a.\"S50800\" in (" + prmKBKFilter + ") ")}" +
								$"								{(string.IsNullOrEmpty(prmKBKIgnoreFilter) ? "" : " and a.\"S50800\" not in (" + prmKBKIgnoreFilter + ") ")}" +
								$"								{(string.IsNullOrEmpty(prmKBKList) ? "" : " and a.\"S50800\" in (select KBK from mo_dict.listkbk2 k2 where k2.idParent = '" + prmKBKList + "') ")}" +
								$"								{(string.IsNullOrEmpty(prmNPCode) ? "" : " and a.\"S10300\"='" + prmNPCode + "' ")}" +
								$"								{(string.IsNullOrEmpty(prmNPStatus) ? "" : " and '13' in (" + prmNPStatus + ") ")}" +
								$"								{(string.IsNullOrEmpty(prmKBKElement) ? "" : " and SUBSTRING(a.\"S50800\",12,2) in (" + prmKBKElement + ") ")}" +
								$"						) t\r\n" +
								$"				";

			// Three levels come back in one result: a row per taxpayer (rn inn_0), a row per
			// taxpayer and 8-character group (rn inn_group_0), and a row per KBK (rn inn_group_1).
			// paid sums mo_enp.enp for the same INN, narrowed to the group prefix or the exact
			// KBK, in month intMonth of intYear. balance is paid minus debt, so paid 300 and debt
			// 500 give -200. Sorting by rn then kbk puts each group row before its KBK rows.
			if (part == 1)
			{
				stQuery = $" select t.taxpayer_code,t.taxpayer_name,t.taxpayer_inn,t.kbk_group,t.kbk,b.NAIM\r\n" +
					$"						,coalesce(ROUND(t.debt/{valUnit},{valInt}),0) debt_sum\r\n" +
					$"						,coalesce(ROUND(t.paid/{valUnit},{valInt}),0) paid\r\n" +
					$"						,coalesce(ROUND((t.paid - t.debt)/{valUnit},{valInt}),0) balance\r\n" +
					$"							from (\r\n" +
					$"								SELECT concat(inn,'_0') rn\r\n" +
					$"									,code taxpayer_code\r\n" +
					$"									,taxpayer_name\r\n" +
					$"									,inn taxpayer_inn\r\n" +
					$"									,'' kbk_group\r\n" +
					$"									,'' kbk\r\n" +
					$"									,sum(debt) debt\r\n" +
					$"									,(select coalesce(sum(e.summ),0) summ from mo_enp.enp e where e.inn = t.inn\r\n" +
					$"															and extract(year from e.\"date\") = {intYear} and extract(month from e.\"date\") = {intMonth} ) paid\r\n" +
					$"									,0.00 balance\r\n" +
					$"										 FROM  {mainCode} 						\r\n" +
					$"								GROUP BY code,taxpayer_name,inn\r\n" +
					$"								union all\r\n" +
					$"								SELECT concat(inn,'_',kbk_group,'_0') rn\r\n" +
					$"									,code taxpayer_code\r\n" +
					$"									,taxpayer_name\r\n" +
					$"									,inn taxpayer_inn\r\n" +
					$"									,kbk_group\r\n" +
					$"									,'' kbk\r\n" +
					$"									,sum(debt) debt\r\n" +
					$"									,(select coalesce(sum(e.summ),0) summ from mo_enp.enp e where e.inn = t.inn and  substring(e.kbk,1,8) = kbk_group\r\n" +
					$"															and extract(year from e.\"date\") = {intYear} and extract(month from e.\"date\") = {intMonth} ) paid\r\n" +
					$"									,0.00 balance\r\n" +
					$"										 FROM  {mainCode} 						\r\n" +
					$"								GROUP BY code,taxpayer_name,inn,concat(inn,'_',kbk_group,'_0'),kbk_group\r\n" +
					$"								union all\r\n" +
					$"								SELECT concat(inn,'_',substring(kbk,1,8),'_1') rn\r\n" +
					$"									,code taxpayer_code\r\n" +
					$"									,taxpayer_name\r\n" +
					$"									,inn taxpayer_inn\r\n" +
					$"									,'' kbk_group\r\n" +
					$"									,kbk kbk\r\n" +
					$"									,sum(debt) debt\r\n" +
					$"									,(select coalesce(sum(e.summ),0) summ from mo_enp.enp e where e.inn = t.inn and e.kbk = t.kbk\r\n" +
					$"															and extract(year from e.\"date\") = {intYear} and extract(month from e.\"date\") = {intMonth} ) paid\r\n" +
					$"									,0.00 balance\r\n" +
					$"										 FROM  {mainCode} 						\r\n" +
					$"								GROUP BY code,taxpayer_name,inn,kbk) t\r\n" +
					$"							LEFT JOIN (select KOD, max(NAIM) NAIM from mo_dict.KBK group by KOD) b ON b.KOD = t.KBK \r\n" +
					$"							order by t.rn, t.kbk\r\n" +
					$"                        ";
			}

			// One aggregate row labelled ИТОГО holds the total debt of mainCode and the sum of
			// every mo_enp.enp payment in that month, with no taxpayer condition. Its empty text
			// columns keep the amounts in columns 6–8.
			if (part == 2)
			{
				stQuery = $" select '' taxpayer_code,'ИТОГО' taxpayer_name,'' taxpayer_inn,'' kbk_group,'' kbk,'' NAIM\r\n" +
					$"						,coalesce(ROUND(t.debt/{valUnit},{valInt}),0) debt_sum\r\n" +
					$"						,coalesce(ROUND(t.paid/{valUnit},{valInt}),0) paid\r\n" +
					$"						,coalesce(ROUND((t.paid - t.debt)/{valUnit},{valInt}),0) balance\r\n" +
					$"							from (\r\n" +
					$"								SELECT sum(debt) debt\r\n" +
					$"									,(select coalesce(sum(e.summ),0) summ from mo_enp.enp e where extract(year from e.\"date\") = {intYear} and extract(month from e.\"date\") = {intMonth} ) paid\r\n" +
					$"									,0.00 balance\r\n" +
					$"										 FROM  {mainCode} 						\r\n" +
					$"								) t\r\n" +
					$"                        ";
			}
		}
		if (reportName == "mo_zadol_month")
		{
			string mainCodeSF_N;
			string mainCodeSF_U;

			// The budget choice decides how amounts are weighted. The 40101 option, "00-Все" or no
			// choice uses raw rows; each other option replaces N70000 and N60000 with bd/100 times
			// the amount.
			if (reportFilter.reportParam.budget == "По зачислению на ЕКС УФК (40101)" || reportFilter.reportParam.budget == "00-Все" || String.IsNullOrEmpty(reportFilter.reportParam.budget))
			{
				mainCodeSF_N = " (select * from mo_data.bc_kls where \"S20300\" = '') ";
				mainCodeSF_U = " (select * from mo_data.bc_kls where \"S20300\" = '') ";
			}
			else
			{
				// strSum1 is the share expression when both reg_budget (code, OKTMO, year) and
				// fed_budget (code, year) have rows, strSum2 when only reg_budget does, and
				// strSum3 when only fed_budget does. With neither, bd is 0 and the row adds
				// nothing. For "01-Федеральный" the first two are 0, so only codes missing from
				// reg_budget count.
				string strSum1 = "";
				string strSum2 = "";
				string strSum3 = "";
				if (reportFilter.reportParam.budget == "01-Федеральный")
				{
					strSum1 = " 0 ";
					strSum2 = " 0 ";
					strSum3 = " b22.fed_bud ";
				}
				if (reportFilter.reportParam.budget == "02-Субьекта РФ")
				{
					strSum1 = " b11.reg_bud ";
					strSum2 = " b21.reg_bud ";
					strSum3 = " b22.reg_bud ";
				}
				if (reportFilter.reportParam.budget == "03-Местный бюджет")
				{
					strSum1 = " b11.bud_m_mr+b11.bud_m_go+b11.bud_m_p+b11.bud_m_dop ";
					strSum2 = " b21.bud_m_mr+b21.bud_m_go+b21.bud_m_p+b21.bud_m_dop ";
					strSum3 = " b22.bud_m_mr+b22.bud_m_go+b22.bud_m_p+b22.bud_m_dop ";
				}
				if (reportFilter.reportParam.budget == "04-Фонды")
				{
					strSum1 = " b11.bud_ffoms+b11.bud_tfoms+b11.bud_fss+b11.bud_pfr ";
					strSum2 = " b21.bud_ffoms+b21.bud_tfoms+b21.bud_fss+b21.bud_pfr ";
					strSum3 = " b22.bud_ffoms+b22.bud_tfoms+b22.bud_fss+b22.bud_pfr ";
				}

				// Each bc_kls row is joined to the bd value for its code and OKTMO, and N70000 is
				// rescaled: bd 60 and N70000 1000 give 600. count(*) tests whether dictionary rows
				// exist for the year, and a missing S60800 becomes '--------' inside the lookup.
				mainCodeSF_N = $" (SELECT a.file_id,a.\"S60400\" ,a.\"S60500\" ,a.\"S60800\",a.\"S10300\",a.\"S60700\",a.\"S60900\",a.\"S10200\", (b.bd/100*a.\"N70000\") AS \"N70000\"" +
								$"							FROM mo_data.bc_kls as a" +
								$"							join" +
								$"								(" +
								$"								 SELECT DISTINCT \"S60700\",coalesce(\"S60800\",'--------') as oktmo," +
								$"								 Case WHEN 0 not in (select count(*) as ex1 from mo_dict.reg_budget as b1 where \"S60700\" = b1.kod and OKTMO = b1.oktmo and b1.year = {reportFilter.reportParam.year})" +
								$"								 THEN CASE WHEN  0 not in (select count(*) as ex2 from mo_dict.fed_budget as b2 where \"S60700\" = b2.kod and b2.year = {reportFilter.reportParam.year})" +
								$"								   THEN " +
								$"								   (select ({strSum1}) from mo_dict.reg_budget as b11,mo_dict.fed_budget as b71  where \"S60700\" = b71.kod and \"S60700\" =b11.kod and \"S60800\" =b11.oktmo and b11.year = {reportFilter.reportParam.year} and b71.year = {reportFilter.reportParam.year})" +
								$"								   ELSE " +
								$"								   (select ({strSum2}) from mo_dict.reg_budget as b21 where \"S60700\" = b21.kod and \"S60800\" = b21.oktmo and b21.year = {reportFilter.reportParam.year})" +
								$"								   END " +
								$"								 Else " +
								$"								   Case WHEN 0 not in (select count(*) as ex2 from mo_dict.fed_budget as b2 where \"S60700\" = b2.kod and b2.year = {reportFilter.reportParam.year})" +
								$"								   THEN " +
								$"									  (select ({strSum3}) from mo_dict.fed_budget as b22 where \"S60700\" = b22.kod and b22.year = {reportFilter.reportParam.year})" +
								$"								   Else " +
								$"								 0 " +
								$"								   End " +
								$"								 END As bd " +
								$"								 From  mo_data.bc_kls" +
								$"								 ) as b on a.\"S60700\" = b.\"S60700\" and a.\"S60800\" = b.oktmo" +
								$"							) ";

				// The same weighting is applied to the second column set, keyed on S50800 and
				// S50900 and scaling N60000.
				mainCodeSF_U = $" (SELECT a.file_id,a.\"S50500\" ,a.\"S50700\" ,a.\"S50900\" ,a.\"S10300\" ,a.\"S50800\", (b.bd/100*a.\"N60000\") AS \"N60000\"" +
								$"							FROM mo_data.bc_kls as a" +
								$"							join" +
								$"								(" +
								$"								 SELECT DISTINCT \"S50800\",coalesce(\"S50900\",'--------') as oktmo," +
								$"								 Case WHEN 0 not in (select count(*) as ex1 from mo_dict.reg_budget as b1 where \"S50800\" = b1.kod and OKTMO = b1.oktmo and b1.year = {reportFilter.reportParam.year})" +
								$"								 THEN CASE WHEN  0 not in (select count(*) as ex2 from mo_dict.fed_budget as b2 where \"S50800\" = b2.kod and b2.year = {reportFilter.reportParam.year})" +
								$"								   THEN " +
								$"								   (select ({strSum1}) from mo_dict.reg_budget as b11,mo_dict.fed_budget as b71  where \"S50800\" = b71.kod and \"S50800\" =b11.kod and \"S50900\" =b11.oktmo and b11.year = {reportFilter.reportParam.year} and b71.year = {reportFilter.reportParam.year})" +
								$"								   ELSE " +
								$"								   (select ({strSum2}) from mo_dict.reg_budget as b21 where \"S50800\" = b21.kod and \"S50900\" = b21.oktmo and b21.year = {reportFilter.reportParam.year})" +
								$"								   END " +
								$"								 Else " +
								$"								   Case WHEN 0 not in (select count(*) as ex2 from mo_dict.fed_budget as b2 where \"S50800\" = b2.kod and b2.year = {reportFilter.reportParam.year})" +
								$"								   THEN " +
								$"									  (select ({strSum3}) from mo_dict.fed_budget as b22 where \"S50800\" = b22.kod and b22.year = {reportFilter.reportParam.year})" +
								$"								   Else " +
								$"								 0 " +
								$"								   End " +
								$"								 END As bd " +
								$"								 From  mo_data.bc_kls" +
								$"								 ) as b on a.\"S50800\" = b.\"S50800\" and a.\"S50900\" = b.oktmo" +
								$"							) ";
			}

			// Unless valNull is set, this WHERE drops rows whose twelve monthly amounts are all
			// zero. It is appended after the KBK join in the final query.
			string prmNull = !valNull ? " WHERE (debt_1<>0 OR debt_2<>0 OR debt_3<>0 OR debt_4<>0 OR debt_5<>0 OR debt_6<>0 OR debt_7<>0 OR debt_8<>0 OR debt_9<>0 OR debt_10<>0 OR debt_11<>0 OR debt_12<>0)  " : "";


			// Each row's debt is moved into the column of its file_month and summed per inn, naim
			// and kbk. A month-3 row with debt 500 gives debt_3 = 500 and 0 in the other eleven.
			// With a month filter, only that month's column can be non-zero.
			string mainCode = $"\r\n" +
								$"					(SELECT inn, naim, kbk" +
								$"						, sum(debt_1) debt_1" +
								$"						, sum(debt_2) debt_2" +
								$"						, sum(debt_3) debt_3" +
								$"						, sum(debt_4) debt_4" +
								$"						, sum(debt_5) debt_5" +
								$"						, sum(debt_6) debt_6" +
								$"						, sum(debt_7) debt_7" +
								$"						, sum(debt_8) debt_8" +
								$"						, sum(debt_9) debt_9" +
								$"						, sum(debt_10) debt_10" +
								$"						, sum(debt_11) debt_11" +
								$"						, sum(debt_12) debt_12" +
								$"					FROM (" +
								$"						SELECT inn, naim, kbk" +
								$"							, debt debt" +
								$"							, case when file_month = 1 then debt else 0 end debt_1" +
								$"							, case when file_month = 2 then debt else 0 end debt_2" +
								$"							, case when file_month = 3 then debt else 0 end debt_3" +
								$"							, case when file_month = 4 then debt else 0 end debt_4" +
								$"							, case when file_month = 5 then debt else 0 end debt_5" +
								$"							, case when file_month = 6 then debt else 0 end debt_6" +
								$"							, case when file_month = 7 then debt else 0 end debt_7" +
								$"							, case when file_month = 8 then debt else 0 end debt_8" +
								$"							, case when file_month = 9 then debt else 0 end debt_9" +
								$"							, case when file_month = 10 then debt else 0 end debt_10" +
								$"							, case when file_month = 11 then debt else 0 end debt_11" +
								$"							, case when file_month = 12 then debt else 0 end debt_12" +
								$"						FROM (" +
								$"								SELECT \"S60400\" naim,\"S60500\" inn,\"S60800\" oktmo,\"N70000\" debt,\"S10300\" code,\"S60700\" kbk,substring(\"S60700\",1,8) kbk_group, f.file_month" +
								$"											FROM  {mainCodeSF_N} a join mo_data.file_info f on a.file_id = f.file_id where f.file_year = {reportFilter.reportParam.year} {(String.IsNullOrEmpty(reportFilter.reportParam.month) ? "" : " and f.file_month = " + reportFilter.reportParam.month + " ")}" +
								$"												and coalesce(\"S60500\",'') != ''and coalesce(\"S60700\",'') != '' " +
								$"												{(string.IsNullOrEmpty(prmINN) ? "" : " and a.\"S60500\"='" + prmINN + "' ")}" +
								$"												{(string.IsNullOrEmpty(prmOKTMO) ? "" : " and a.\"S60800\"='" + prmOKTMO + "' ")}" +
								$"												{(string.IsNullOrEmpty(prmKBK) ? "" : " and a.\"S60700\"='" + prmKBK + "' ")}" +
								$"												{(string.IsNullOrEmpty(prmKBKFilter) ? "" : " and a.\"S60700\" in (" + prmKBKFilter + ") ")}" +
								$"												{(string.IsNullOrEmpty(prmKBKIgnoreFilter) ? "" : " and a.\"S60700\" not in (" + prmKBKIgnoreFilter + ") ")}" +
								$"												{(string.IsNullOrEmpty(prmKBKList) ? "" : " and a.\"S60700\" in (select KBK from mo_dict.listkbk2 k2 where k2.idParent = '" + prmKBKList + "') ")}" +
								$"												{(string.IsNullOrEmpty(prmOKVED) ? "" : (prmOKVED == "0" ? " and a.\"S60900\" = '0' " : " and a.\"S60900\" like '" + prmOKVED + "%' "))}" +
								$"												{(string.IsNullOrEmpty(prmOKVEDList) ? "" : " and exists (select * from mo_dict.okved o where o.okved = '" + prmOKVEDList + "' and replace(a.\"S60900\",'.','') >= o.nachalo and replace(a.\"S60900\",'.','')<=o.konec ) ")}" +
								$"												{(string.IsNullOrEmpty(prmNPCode) ? "" : " and a.\"S10300\"='" + prmNPCode + "' ")}" +
								$"												{(string.IsNullOrEmpty(prmNPStatus) ? "" : " and a.\"S10200\" in (" + prmNPStatus + ") ")}" +
								$"												{(string.IsNullOrEmpty(prmKBKElement) ? "" : " and SUBSTRING(a.\"S60700\",12,2) in (" + prmKBKElement + ") ")}" +
								"											union all" +
								$"\r\n" +
								$"								SELECT \"S50500\" naim,\"S50700\" inn,\"S50900\" oktmo,\"N60000\" debt,\"S10300\" code,\"S50800\" kbk,substring(\"S50800\",1,8) kbk_group, f.file_month" +
								$"											FROM  {mainCodeSF_U} a join mo_data.file_info f on a.file_id = f.file_id where f.file_year = {reportFilter.reportParam.year} {(String.IsNullOrEmpty(reportFilter.reportParam.month) ? "" : " and f.file_month = " + reportFilter.reportParam.month + " ")}" +
								$"												and coalesce(\"S50700\",'') != ''and coalesce(\"S50800\",'') != '' " +
								$"												{(string.IsNullOrEmpty(prmINN) ? "" : " and a.\"S50700\"='" + prmINN + "' ")}" +
								$"												{(string.IsNullOrEmpty(prmOKTMO) ? "" : " and a.\"S50900\"='" + prmOKTMO + "' ")}" +
								$"												{(string.IsNullOrEmpty(prmKBK) ? "" : " and a.\"S50800\"='" + prmKBK + "' ")}" +
								$"												{(string.IsNullOrEmpty(prmKBKFilter) ? "" : " and a.\"S50800\" in (" + prmKBKFilter + ") ")}" +
								$"												{(string.IsNullOrEmpty(prmKBKIgnoreFilter) ? "" : " and a.\"S50800\" not in (" + prmKBKIgnoreFilter + ") ")}" +
								$"												{(string.IsNullOrEmpty(prmKBKList) ? "" : " and a.\"S50800\" in (select KBK from mo_dict.listkbk2 k2 where k2.idParent = '" + prmKBKList + "') ")}" +
								$"												{(string.IsNullOrEmpty(prmNPCode) ? "" : " and a.\"S10300\"='" + prmNPCode + "' ")}" +
								$"												{(string.IsNullOrEmpty(prmNPStatus) ? "" : " and '13' in (" + prmNPStatus + ") ")}" +
								$"												{(string.IsNullOrEmpty(prmKBKElement) ? "" : " and SUBSTRING(a.\"S50800\",12,2) in (" + prmKBKElement + ") ")}" +
								$"										) t ) t" +
								$"					group by inn,naim,kbk) t\r\n" +
								$"				";
			// The output has inn, naim, kbk and the NAIM from mo_dict.KBK, then twelve monthly
			// amounts divided by valUnit and rounded, ordered by inn. GenerateReportAsync sums
			// from index 4, so the first four columns must stay text.
			stQuery = $" SELECT t.inn, t.naim, t.kbk, b.NAIM\r\n" +
					$"							,coalesce(ROUND(t.debt_1/{valUnit},{valInt}),0) debt_1_sum\r\n" +
					$"							,coalesce(ROUND(t.debt_2/{valUnit},{valInt}),0) debt_2_sum\r\n" +
					$"							,coalesce(ROUND(t.debt_3/{valUnit},{valInt}),0) debt_3_sum\r\n" +
					$"							,coalesce(ROUND(t.debt_4/{valUnit},{valInt}),0) debt_4_sum\r\n" +
					$"							,coalesce(ROUND(t.debt_5/{valUnit},{valInt}),0) debt_5_sum\r\n" +
					$"							,coalesce(ROUND(t.debt_6/{valUnit},{valInt}),0) debt_6_sum\r\n" +
					$"							,coalesce(ROUND(t.debt_7/{valUnit},{valInt}),0) debt_7_sum\r\n" +
					$"							,coalesce(ROUND(t.debt_8/{valUnit},{valInt}),0) debt_8_sum\r\n" +
					$"							,coalesce(ROUND(t.debt_9/{valUnit},{valInt}),0) debt_9_sum\r\n" +
					$"							,coalesce(ROUND(t.debt_10/{valUnit},{valInt}),0) debt_10_sum\r\n" +
					$"							,coalesce(ROUND(t.debt_11/{valUnit},{valInt}),0) debt_11_sum\r\n" +
					$"							,coalesce(ROUND(t.debt_12/{valUnit},{valInt}),0) debt_12_sum\r\n" +
					$"                        FROM {mainCode}\r\n" +
								$"						LEFT JOIN (select KOD, max(NAIM) NAIM from mo_dict.KBK group by KOD) b ON b.KOD = t.kbk \r\n" +
								$"							{prmNull} " +
								$"						ORDER BY t.inn\r\n" +
								$"                        ";
		}

		// This is the only database call. Any exception is logged and swallowed, leaving dt_result
		// empty, so a failing query reaches the caller as an empty sheet rather than an error.
		var pgSql = new PgSQLWorker();
		try
		{
			dt_result = await pgSql.GetDataAsync(stQuery);
		}
		catch (Exception ex)
		{
			Services.Logger.Error(ex);
		}


		return dt_result;
	}

	// Функция для вычисления суммы значений каждой колонки таблицы DataTable
	private static double[] SumDataTableColumns(DataTable table, int startColumnIndex)
	{
		double[] columnSums = new double[table.Columns.Count];

		// Вычисляем сумму значений каждой колонки для всех строк
		foreach (DataRow row in table.Rows)
		{
			for (int colNum = startColumnIndex; colNum < table.Columns.Count; colNum++)
			{
				if (row[colNum] != DBNull.Value) // Предполагаем, что все значения в таблице являются числами
				{
					columnSums[colNum] += Convert.ToDouble(row[colNum]);
				}
			}
		}
		return columnSums;
	}

	// Экранирование одинарных кавычек в значениях строковых литералов SQL
	private static string EscapeSqlLiteral(string value)
	{
		// Doubling each single quote keeps a value inside its quoted SQL literal, so a'b becomes
		// a''b. Null comes back as null through ?., so the IsNullOrEmpty checks at the call sites
		// still leave that filter out.
		return value?.Replace("'", "''");
	}
}
