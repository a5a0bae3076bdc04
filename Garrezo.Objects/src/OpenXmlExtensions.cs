using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Garrezo.Objects
{
  public static class OpenXmlExtensions
  {
    public static readonly string XLSX_PREFIX = "x";
    public static readonly string XLSX_NS =
      "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    public static readonly string XLSX_WORKSHEET =
      "worksheet";
    public static readonly string XLSX_SHEETDATA =
      "sheetData";
    public static readonly string XLSX_ROW =
      "row";
    public static readonly string XLSX_CELL =
      "c";
    public static readonly string XLSX_TYPE =
      "t";
    public static readonly string XLSX_STYLE =
      "s";
    public static readonly string XLSX_VALUE =
      "v";
    private static readonly ReadOnlyDictionary<CellValues, string> CellTypeMap =
      new ReadOnlyDictionary<CellValues, string>(
        new Dictionary<CellValues, string>
        {
          { CellValues.Boolean, "b" },
          { CellValues.InlineString, "str" },
          { CellValues.Number, "n" },
          { CellValues.SharedString, "s" },
          { CellValues.String, "str" },
          { CellValues.Error, "e" },
          { CellValues.Date, "d" },
        }
      );

    public static Sheet AddWorksheet(
      this SpreadsheetDocument doc,
      string name
    )
    {
      WorkbookPart workbookPart = doc.WorkbookPart;

      if (null == workbookPart)
      {
        workbookPart = doc.AddWorkbookPart();
        workbookPart.Workbook = new Workbook();
        // Without the x prefix declaration, elements are written in the default namespace; the
        // XmlWriter helpers still write that prefix explicitly, with its namespace.
        workbookPart.Workbook.RemoveNamespaceDeclaration( XLSX_PREFIX );
        workbookPart.Workbook.Save();
      }

      Sheets sheets = workbookPart.Workbook.Sheets;

      if (null == sheets)
      {
        workbookPart.Workbook.Sheets = sheets = new Sheets();
      }
                
      WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>();

      worksheetPart.Worksheet =
        new Worksheet( new SheetData() );
      worksheetPart.Worksheet.RemoveNamespaceDeclaration( XLSX_PREFIX );
      worksheetPart.Worksheet.Save();

      uint sheetId = 1;

      if (null != sheets)
      {
        if (sheets.Elements<Sheet>().Any())
        {
          // Uses the highest existing SheetId plus one, so ids stay unique even after deletions
          // leave gaps; for ids 1, 2 and 5 the new sheet gets 6.
          sheetId = sheets.Elements<Sheet>().Max(
            ( sheet ) => sheet.SheetId.Value
          ) + 1;

          int sheetsSameName = sheets.Elements<Sheet>().Count(
            ( sheet ) => name.Equals(
              sheet.Name,
              StringComparison.OrdinalIgnoreCase
            )
          );

          // A clashing name, compared without regard to case, gets the new id appended, so a
          // second "Data" becomes "Data+3" when the highest id was 2. The changed name is not
          // checked again for a clash.
          if (0 < sheetsSameName)
          {
            name += "+" + sheetId;
          }
        }
      }

      Sheet newSheet = new Sheet()
      {
        Id = workbookPart.GetIdOfPart( worksheetPart ),
        SheetId = sheetId,
        Name = name
      };

      sheets.Append( newSheet );

      // A new worksheet never has a HeaderFooter yet, so this always appends one after SheetData.
      HeaderFooter headerFooter =
        worksheetPart.Worksheet.Descendants<HeaderFooter>().FirstOrDefault();

      if (null == headerFooter)
      {
        headerFooter = new HeaderFooter();
        worksheetPart.Worksheet.AppendChild( headerFooter );
      }

      // The header shows "page of pages" on the right, and the footer shows date and time on the
      // right. These are spreadsheet header and footer codes.
      OddHeader oddHeader = headerFooter.AppendChild(
        new OddHeader( "&R&P of &N" )
      );

      OddFooter oddFooter = headerFooter.AppendChild(
        new OddFooter( "&R&D &T" )
      );

      worksheetPart.Worksheet.Save();
      workbookPart.Workbook.Save();

      return( newSheet );
    }

    /// <summary>
    /// Deletes the sheet with the name given from the workbook given.
    /// </summary>
    /// <param name="doc">The workbook.</param>
    /// <param name="sheetName">The name of the sheet to delete.</param>
    public static void DeleteWorksheet(
      this SpreadsheetDocument doc,
      string sheetName
    )
    {
      WorkbookPart workbookPart = doc.WorkbookPart;

      // Names are compared case-sensitively here, unlike the duplicate check in AddWorksheet, so a
      // sheet renamed by that check can only be found by its full new name.
      Sheet sheet = workbookPart.Workbook.Descendants<Sheet>().FirstOrDefault(
        ( s ) => s.Name == sheetName
      );

      if (null == sheet)
      {
        return;
      }

      WorksheetPart worksheetPart = workbookPart.GetPartById(
        sheet.Id
      ) as WorksheetPart;

      // The Sheet entry is removed before its part, so the workbook never refers to a deleted
      // part.
      sheet.Remove();

      bool removed = workbookPart.DeletePart( worksheetPart );

      workbookPart.Workbook.Save();
    }

    public static Sheet GetWorksheet(
      this SpreadsheetDocument doc,
      string name
    )
    {
      WorkbookPart workbookPart = doc.WorkbookPart;

      // Looking a sheet up on a document with no workbook creates an empty workbook and sheet
      // list, so a call that finds nothing still changes the document.
      if (null == workbookPart)
      {
        workbookPart = doc.AddWorkbookPart();
        workbookPart.Workbook = new Workbook();
        workbookPart.Workbook.Save();
      }

      Sheets sheets = workbookPart.Workbook.Sheets;

      if (null == sheets)
      {
        workbookPart.Workbook.Sheets = sheets = new Sheets();
      }

      if (null != sheets)
      {
        if (sheets.Elements<Sheet>().Any())
        {
          return (
            sheets.Elements<Sheet>().FirstOrDefault(
              ( sheet ) => sheet.Name.HasValue ?
                sheet.Name.Value == name : false
            )
          );
        }
      }

      return( null );
    }

    public static void RenderSheet(
      this SpreadsheetDocument doc,
      string sheetName,
      Action<OpenXmlWriter> renderAction
    )
    {
      RenderSheet(
        doc,
        sheetName,
        renderAction,
        null
      );
    }

    public static void RenderSheet(
      this SpreadsheetDocument doc,
      string sheetName,
      Action<OpenXmlWriter> renderAction,
      Action<OpenXmlWriter> postSheetDataAction
    )
    {
      // The new sheet is created first through the DOM so it gets a Sheet entry, a unique name and
      // the header and footer; its part is then used only as the template that gets streamed.
      Sheet oldSheetEntry = doc.AddWorksheet( sheetName );
      WorksheetPart oldSheetPart =
        doc.WorkbookPart.GetPartById( oldSheetEntry.Id ) as WorksheetPart;

      /*
       * create a new worksheet part
       */
      WorksheetPart newSheetPart =
        doc.WorkbookPart.AddNewPart<WorksheetPart>();
      string newSheetPartId =
        doc.WorkbookPart.GetIdOfPart( newSheetPart );

      /*
       * SAX reader for the old sheet
       */
      OpenXmlReader oldSheetReader =
        OpenXmlReader.Create( oldSheetPart );

      /*
       * SAX writer for the new sheet
       */
      OpenXmlWriter newSheetWriter =
        OpenXmlWriter.Create( newSheetPart );

      /*
       * the copy/write process
       */
      copyReaderToWriter(
        oldSheetReader,
        newSheetWriter,
        renderAction,
        postSheetDataAction
      );

      /*
       * cleanup resources
       */
      oldSheetReader.Close();
      // Both streams must be closed before the part is reassigned and the old part deleted, or the
      // new part may be left incomplete.
      newSheetWriter.Close();

      /*
       * set the new id of the new part to the old 
       * sheet entry material
       */
      oldSheetEntry.Id.Value =
        newSheetPartId;

      /*
       * delete the old sheet part
       */
      bool removed = doc.WorkbookPart.DeletePart( oldSheetPart );
    }

    private static void copyReaderToWriter(
      OpenXmlReader aoReader,
      OpenXmlWriter aoWriter,
      Action<OpenXmlWriter> arRenderAction,
      Action<OpenXmlWriter> arPostAction
    )
    {
      while (aoReader.Read())
      {
        // Only the start tag of the old SheetData triggers rendering; its end tag is skipped
        // because the replacement was closed right after the callback.
        if (aoReader.ElementType == typeof( SheetData ))
        {
          if (!aoReader.IsEndElement)
          {
            /*
             * render the replacement sheet data element
             */
            aoWriter.WriteStartElement( new SheetData() );

            arRenderAction.Invoke( aoWriter );

            /*
             * end the sheet data element
             */
            aoWriter.WriteEndElement();

            if (null != arPostAction)
            {
              arPostAction.Invoke( aoWriter );
            }
          }
        }
        else if (aoReader.IsStartElement)
        {
          // Copies the element with its attributes; the matching end is written when the reader
          // reaches its end tag.
          aoWriter.WriteStartElement( aoReader );

          if (typeof( OpenXmlLeafTextElement ).IsAssignableFrom( aoReader.ElementType ))
          {
            aoWriter.WriteString( aoReader.GetText() );
          }
        }
        else if (aoReader.IsEndElement)
        {
          aoWriter.WriteEndElement();
        }
      }
    }

    /// <summary>
    /// Writes a text cell
    /// </summary>
    /// <param name="writer">writer to write to</param>
    /// <param name="text">text to write</param>
    public static void WriteTextCell(
      this OpenXmlWriter writer,
      string text
    )
    {
      Cell cell = new Cell()
      {
        DataType = CellValues.String,
        CellValue = new CellValue( text )
      };

      writer.WriteElement( cell );
    }

    /// <summary>
    /// Writes a text cell
    /// </summary>
    /// <param name="writer">writer to write to</param>
    /// <param name="text">text to write</param>
    /// <param name="styleIndex">style of the cell</param>
    public static void WriteTextCell(
      this OpenXmlWriter writer,
      string text,
      uint styleIndex
    )
    {
      Cell cell = new Cell()
      {
        DataType = CellValues.String,
        StyleIndex = styleIndex,
        CellValue = new CellValue( text )
      };

      writer.WriteElement( cell );
    }

    /// <summary>
    /// Writes a number cell
    /// </summary>
    /// <param name="writer">writer to write to</param>
    /// <param name="value">value to write</param>
    public static void WriteNumberCell(
      this OpenXmlWriter writer,
      object value
    )
    {
      Cell cell = new Cell()
      {
        DataType = CellValues.Number,
        CellValue = new CellValue( Convert.ToString( value, CultureInfo.InvariantCulture ) )
      };

      writer.WriteElement( cell );
    }

    /// <summary>
    /// Writes a number cell
    /// </summary>
    /// <param name="writer">writer to write to</param>
    /// <param name="value">value to write</param>
    /// <param name="numberStyleIndex">style of the cell</param>
    public static void WriteNumberCell(
      this OpenXmlWriter writer,
      object value,
      uint numberStyleIndex
    )
    {
      Cell cell = new Cell()
      {
        DataType = CellValues.Number,
        StyleIndex = numberStyleIndex,
        CellValue = new CellValue( Convert.ToString( value, CultureInfo.InvariantCulture ) )
      };

      writer.WriteElement( cell );
    }

    /// <summary>
    /// Writes a datetime cell
    /// </summary>
    /// <param name="writer">writer to write to</param>
    /// <param name="value">value to write</param>
    /// <param name="dateTimeStyleIndex">style of the cell</param>
    public static void WriteDateTimeCell(
      this OpenXmlWriter writer,
      DateTime value,
      uint dateTimeStyleIndex
    )
    {
      // DateTime.MinValue counts as "no date" and is written as an empty text cell, without a
      // style.
      if (DateTime.MinValue == value)
      {
        WriteTextCell( writer, string.Empty );

        return;
      }
      
      Cell cell = new Cell()
      {
        DataType = CellValues.Number,
        StyleIndex = dateTimeStyleIndex,
        CellValue = new CellValue(
          value.ToOADate().ToString( CultureInfo.InvariantCulture )
        )
      };

      writer.WriteElement( cell );
    }

    #region XmlHelpers

    /// <summary>
    /// Returns a XmlReader for the OpenXmlPart given for
    /// reading access.
    /// </summary>
    /// <param name="part">the part to read</param>
    /// <returns>the reader</returns>
    public static XmlReader ToXmlReader(
      this OpenXmlPart part
    )
    {
      return (
        XmlReader.Create( part.GetStream( FileMode.Open, FileAccess.Read ), new XmlReaderSettings { CloseInput = true } )
      );
    }

    /// <summary>
    /// Returns an XmlWriter for the OpenXmlPart given for
    /// write access, replacing its content.
    /// </summary>
    /// <param name="part">the part to write</param>
    /// <returns>the writer</returns>
    public static XmlWriter ToXmlWriter(
      this OpenXmlPart part
    )
    {
      return (
        XmlWriter.Create( part.GetStream( FileMode.Create, FileAccess.Write ), new XmlWriterSettings { CloseOutput = true } )
      );
    }

    /// <summary>
    /// This is a hack to work around the gigantic size inflation of
    /// spreadsheets generated by using the DOM which causes masses
    /// and masses of GC heap.
    /// </summary>
    /// <param name="doc"></param>
    /// <param name="sheetName"></param>
    /// <param name="renderAction"></param>
    public static void RenderSheet(
      this SpreadsheetDocument doc,
      string sheetName,
      Action<XmlWriter> renderAction
    )
    {
      Sheet oldSheetEntry = doc.AddWorksheet( sheetName );
      WorksheetPart oldSheetPart =
        doc.WorkbookPart.GetPartById( oldSheetEntry.Id ) as WorksheetPart;

      /*
       * create a new worksheet part
       */
      WorksheetPart newSheetPart = doc.WorkbookPart.AddNewPart<WorksheetPart>();
      string newSheetPartId = doc.WorkbookPart.GetIdOfPart( newSheetPart );

      /*
       * SAX reader for the old sheet
       */
      XmlReader oldSheetReader = oldSheetPart.ToXmlReader();

      /*
       * SAX writer for the new sheet
       */
      XmlWriter newSheetWriter = newSheetPart.ToXmlWriter();

      /*
       * the copy/write process
       */
      copyReaderToWriter(
        oldSheetReader,
        newSheetWriter,
        renderAction
      );

      /*
       * cleanup resources
       */
      oldSheetReader.Close();
      newSheetWriter.Close();

      /*
       * set the new id of the new part to the old 
       * sheet entry material
       */
      oldSheetEntry.Id.Value =
        newSheetPartId;

      /*
       * delete the old sheet part
       */
      bool removed = doc.WorkbookPart.DeletePart( oldSheetPart );
    }

    private static void copyReaderToWriter(
      XmlReader aoReader,
      XmlWriter aoWriter,
      Action<XmlWriter> arRenderAction,
      Action<XmlWriter> arPostAction = null
    )
    {
      while (aoReader.Read())
      {
        // Matched by local name only, so any element named sheetData in any namespace is replaced;
        // the old sheet data content is skipped because only its start tag triggers rendering.
        if (aoReader.LocalName == XLSX_SHEETDATA)
        {
          // The end tag of the old sheetData is dropped here, since the replacement was already
          // closed right after rendering.
          if (aoReader.NodeType != XmlNodeType.EndElement)
          {
            /*
             * render the replacement sheet data element
             */
            aoWriter.WriteStartElement(
              aoReader.Prefix,
              XLSX_SHEETDATA,
              aoReader.NamespaceURI
            );

            arRenderAction.Invoke( aoWriter );

            /*
             * end the sheet data element
             */
            aoWriter.WriteEndElement();

            if (null != arPostAction)
            {
              arPostAction.Invoke( aoWriter );
            }
          }
        }
        else if (aoReader.NodeType == XmlNodeType.Element)
        {
          aoWriter.WriteStartElement(
            aoReader.Prefix,
            aoReader.LocalName,
            aoReader.NamespaceURI
          );

          // Copies all attributes of the current element, including namespace declarations, so the
          // new part keeps the same prefixes as the old one.
          aoWriter.WriteAttributes( aoReader, true );

          // An empty element yields no separate EndElement node, so it must be closed here or
          // every following element would nest inside it.
          if (aoReader.IsEmptyElement)
          {
            aoWriter.WriteEndElement();
          }
        }
        else if (aoReader.NodeType == XmlNodeType.Text)
        {
          aoWriter.WriteString( aoReader.Value );
        }
        else if (aoReader.NodeType == XmlNodeType.CDATA)
        {
          aoWriter.WriteCData( aoReader.Value );
        }
        else if (aoReader.NodeType == XmlNodeType.EndElement)
        {
          // Full end tags are written because non-empty elements reach this branch through their
          // own EndElement node.
          aoWriter.WriteFullEndElement();
        }
      }
    }

    public static void RenderRow(
      this XmlWriter writer,
      Action<XmlWriter, IEnumerable<object>> renderCells,
      params object[] values
    )
    {
      // Writes no row index; spreadsheet readers then number rows in the order they are written.
      writer.WriteStartElement( XLSX_PREFIX, XLSX_ROW, XLSX_NS );

      renderCells( writer, values );

      writer.WriteEndElement();
    }

    /// <summary>
    /// Writes a text cell
    /// </summary>
    /// <param name="writer">writer to write to</param>
    /// <param name="text">text to write</param>
    public static void WriteTextCell(
      this XmlWriter writer,
      string text
    )
    {
      writer.WriteCell( text, CellValues.String, null );
    }

    /// <summary>
    /// Writes a text cell
    /// </summary>
    /// <param name="writer">writer to write to</param>
    /// <param name="text">text to write</param>
    /// <param name="styleIndex">style of the cell</param>
    public static void WriteTextCell(
      this XmlWriter writer,
      string text,
      uint styleIndex
    )
    {
      writer.WriteCell( text, CellValues.String, styleIndex );
    }

    /// <summary>
    /// Writes a number cell
    /// </summary>
    /// <param name="writer">writer to write to</param>
    /// <param name="value">value to write</param>
    /// <param name="numberStyleIndex">style of the cell</param>
    public static void WriteNumberCell(
      this XmlWriter writer,
      Object value,
      uint? numberStyleIndex = null
    )
    {
      writer.WriteCell(
        Convert.ToString( value, CultureInfo.InvariantCulture ),
        CellValues.Number,
        numberStyleIndex
      );
    }

    /// <summary>
    /// Writes a datetime cell
    /// </summary>
    /// <param name="writer">writer to write to</param>
    /// <param name="value">value to write</param>
    /// <param name="dateTimeStyleIndex">style of the cell</param>
    public static void WriteDateTimeCell(
      this XmlWriter writer,
      DateTime value,
      uint dateTimeStyleIndex
    )
    {
      if (DateTime.MinValue == value)
      {
        writer.WriteTextCell(
          string.Empty
        );

        return;
      }

      writer.WriteCell(
        value.ToOADate().ToString( CultureInfo.InvariantCulture ),
        CellValues.Number,
        dateTimeStyleIndex
      );
    }

    public static void WriteElement(
      this XmlWriter writer,
      MergeCells mergeCells
    )
    {
      // Must be written after sheetData closes, through the post action, because the worksheet
      // schema orders mergeCells after sheetData.
      writer.WriteStartElement(
        XLSX_PREFIX,
        "mergeCells",
        XLSX_NS
      );

      foreach (MergeCell mergeCell in mergeCells)
      {
        writer.WriteStartElement(
          XLSX_PREFIX,
          "mergeCell",
          XLSX_NS
        );

        // The ref attribute holds the merged range, such as "A1:B2", and is copied from each
        // MergeCell as is.
        writer.WriteAttributeString(
          "ref",
          mergeCell.Reference.ToString()
        );

        writer.WriteEndElement();
      }

      writer.WriteEndElement();
    }

    /// <summary>
    /// Header cells of the streamed sheets, in the header style (5). Cells are written in call
    /// order; the number the callers pass is the header's slot in their layout.
    /// </summary>
    public static void WriteTextHeaderCell( this XmlWriter writer, string text, uint slot ) => WriteTextCell( writer, text, 5u );
    public static void WriteIntegerHeaderCell( this XmlWriter writer, string text, uint slot ) => WriteTextCell( writer, text, 5u );
    public static void WriteDateTimeHeaderCell( this XmlWriter writer, string text, uint slot ) => WriteTextCell( writer, text, 5u );

    public static void WriteCell(
      this XmlWriter writer,
      string text,
      CellValues dataType,
      uint? style = null
    )
    {
      writer.WriteStartElement( XLSX_PREFIX, XLSX_CELL, XLSX_NS );
      // Both String and InlineString map to "str", so text is written as a formula-string cell
      // with a v element, not as a shared or inline string.
      writer.WriteAttributeString( XLSX_TYPE, CellTypeMap[dataType] );

      if (style.HasValue)
      {
        // The style attribute is written only when a style is given; without it the cell falls
        // back to the default style 0.
        writer.WriteAttributeString( XLSX_STYLE, style.Value.ToString() );
      }

      writer.WriteElementString(
        XLSX_PREFIX,
        XLSX_VALUE,
        XLSX_NS,
        text
      );

      writer.WriteEndElement();
    }

    #endregion
  }
}
