/*
 * Turns rows into HTML tables appended under a parent node. TableBuilder<TRow> keeps model objects
 * and writes one cell per property marked [Header], formatting values by their DataType attribute.
 * xTableBuilder keeps plain value lists checked against its table type and column headers. Both
 * are used the same way: construct, add rows, optionally set a caption and note, then call Build.
 * Build appends the table with its caption, an optional header row and the body, then adds the
 * note as a footer after the table. Nothing is written before Build, and each Build call appends
 * another table.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using Diagnostics.Attributes;
using Diagnostics.Models;
using HtmlAgilityPack;
using IXDEFEN.Helpers;

namespace Diagnostics
{
    public class TableBuilder<TRow>
    {
        readonly HtmlNode         _parentNode;
        readonly TableType _tableType;

        /// <summary>
        /// Replaced by a copy of the given rows in the sequence constructor; otherwise it starts
        /// empty.
        /// </summary>
        readonly List<TRow>  _rows = new List<TRow>( );

        public TableBuilder( HtmlNode parentNode, TableType tableType )
        {
            _parentNode = parentNode;
            _tableType  = tableType;
            SetClass( );
        }

        /// <summary>
        /// The table type comes from the rows. Any IEntityTableModel makes an entity list;
        /// otherwise any IPropertyModel makes a property table; otherwise it is a plain list, which
        /// is also what an empty sequence gives. The rows are copied into a new list once.
        /// </summary>
        public TableBuilder( HtmlNode parentNode, IEnumerable<TRow> rows )
        {
            _parentNode = parentNode;
            _rows       = rows.ToList( );
            if(_rows.OfType<IEntityTableModel>( ).Any( ))
            {_tableType = TableType.EntityList;}

            else if(_rows.OfType<IPropertyModel>( ).Any( ))
            {_tableType = TableType.EntityProperties;}

            else
            {_tableType = TableType.List;}

            SetClass( );
        }


        public string Caption { get; private set; }

        public string Class { get; private set; }

        public string Note  { get; private set; }

        /// <summary>
        /// Null or empty text is ignored, so a caption once set can be replaced but not cleared;
        /// SetNote works the same way.
        /// </summary>
        public TableBuilder<TRow> SetCaption( string caption )
        {
            if(!string.IsNullOrEmpty( caption ))
            {Caption = caption;}

            return this;
        }

        public TableBuilder<TRow> SetNote( string note )
        {
            if(!string.IsNullOrEmpty( note ))
            {Note = note;}

            return this;
        }

        /// <summary>
        /// A call whose values fit none of the branches below adds no row and raises nothing. For
        /// example, on a property table the pair ("Size", 5) becomes a PropertyModel with the
        /// strings Size and 5, while three values add nothing.
        /// </summary>
        public TableBuilder<TRow> AddRow( params object[] values )
        {
            // Entity rows take the first row's type, as Build does, or else TRow.
            Type rowType = _rows.FirstOrDefault( )?.GetType( ) ?? typeof(TRow);

            // A null value throws NullReferenceException at ToString here and in the list branch.
            if(_tableType == TableType.EntityProperties && values.Length == 2)
            {
                // The cast goes through object, so a TRow that PropertyModel cannot be converted
                // to throws InvalidCastException.
                _rows.Add( (TRow)(object)new PropertyModel( values[0].ToString(), values[1].ToString() ) );
            }
            else if(_tableType == TableType.EntityList && values.Length == rowType.GetProperties( ).Count( p => p.CustomAttributes.Any( a => a.AttributeType == typeof(HeaderAttribute) ) ))
            {
                // The values go to the row type's constructor, in header order.
                _rows.Add( (TRow)Activator.CreateInstance( rowType, values ) );
            }
            else if(_tableType == TableType.List && values.Length == 1)
            {
                _rows.Add( (TRow)(object)new ListModel(values[0].ToString()) );
            }

            return this;
        }

        /// <summary>
        /// Appends model rows as they are, with no count or type test against the table type.
        /// </summary>
        public TableBuilder<TRow> AddRow( IEnumerable<TRow> row )
        {
            _rows.AddRange( row );
            return this;
        }


        /// <summary>
        /// Exposes the live list, so rows added later also show through it.
        /// </summary>
        internal IEnumerable<TRow> Rows => _rows;


        public void Build( )
        {
            var table = _parentNode.OwnerDocument.CreateElement( "table" );
            _parentNode.AppendChild( table );

            if(Class != null)
            {table.AddClass( Class );}

            if(Caption != null)
            {
                var captionNode = _parentNode.OwnerDocument.CreateElement( "caption" );
                table.AppendChild( captionNode );

                var captionText = _parentNode.OwnerDocument.CreateElement( "h3" );
                captionText.InnerHtml = Caption;
                captionNode.AppendChild( captionText );
            }

            if(_tableType == TableType.EntityList)
            {
                // First throws InvalidOperationException on an entity list with no rows.
                IEnumerable<PropertyInfo> properties = _rows.First( )
                                                            .GetType( )
                                                            .GetProperties( )
                                                            .Where(p => p.CustomAttributes.Any(a => a.AttributeType == typeof(HeaderAttribute)));

                // A header row is written only when the first entity row has bUseHeaders set.
                // Headers show the names the models give in [Header].
                if(properties.Any( ) && _rows.OfType<IEntityTableModel>( ).Any( ) && _rows.OfType<IEntityTableModel>( ).First( ).bUseHeaders)
                {
                    var headers = _parentNode.OwnerDocument.CreateElement( "thead" );
                    table.AppendChild( headers );

                    var headerRow = _parentNode.OwnerDocument.CreateElement( "tr" );
                    headers.AppendChild( headerRow );

                    foreach(PropertyInfo property in properties)
                    {
                        var cell = _parentNode.OwnerDocument.CreateElement( "th" );
                        headerRow.AppendChild( cell );
                        cell.InnerHtml = AttributeHelpers.GetHeaderName( property );
                    }
                }
            }

            var tableBody = _parentNode.OwnerDocument.CreateElement( "tbody" );
            table.AppendChild( tableBody );

            // Each row uses its own type's [Header] properties, so cells line up with the header
            // row only when every row has the first row's type.
            foreach(TRow rowData in _rows)
            {
                var row = _parentNode.OwnerDocument.CreateElement( "tr" );
                tableBody.AppendChild( row );
                foreach(PropertyInfo property in rowData.GetType().GetProperties().Where(p => p.CustomAttributes.Any(a => a.AttributeType == typeof(HeaderAttribute))))
                {
                    var cell = _parentNode.OwnerDocument.CreateElement( "td" );
                    // Cell text is HTML-encoded, whereas the caption and note are set as raw
                    // markup.
                    cell.InnerHtml = WebUtility.HtmlEncode( GetFormattedValue( rowData, property ) );
                    row.AppendChild( cell );


                    var styles = new List<string>( );

                    foreach(IStyle attribute in property.GetCustomAttributes( ).OfType<IStyle>( ))
                    {styles.Add( attribute.CSS );}

                    // Every IStyle attribute on the property adds its CSS text; with none, the
                    // cell still gets an empty style attribute.
                    cell.SetAttributeValue( "style", string.Join( " ", styles ) );
                }
            }


            if(Note != null)
            {
                var note = _parentNode.OwnerDocument.CreateElement( "footer" );
                note.InnerHtml = Note;
                note.AddClass( "note" );
                // The footer goes to the table's parent, so it follows the table as a sibling
                // instead of sitting inside it.
                table.ParentNode.AppendChild( note );
            }
        }

        /// <summary>
        /// Reads the property by reflection and formats it by its DataType attribute. A failed or
        /// unhandled format falls back to the value's plain string form, and a null property value
        /// throws NullReferenceException.
        /// </summary>
        static string GetFormattedValue( TRow row, PropertyInfo propertyInfo )
        {
            var dataType = propertyInfo.GetCustomAttribute<DataTypeAttribute>( );
            if(dataType != null)
            {
                switch(dataType.DataType)
                {
                    case DataType.DateTime:

                        try
                        {
                            // The value's string form must match the current culture's general
                            // pattern, as DateTime.ToString gives it. Output drops the seconds and
                            // keeps two year digits.
                            DateTime dateTimeDisplayObject = DateTime.ParseExact(
                                                                              propertyInfo.GetValue( row ).ToString( ),
                                                                              "G",
                                                                              CultureInfo.CurrentCulture
                                                                             );

                            // hh and tt give a 12-hour clock, so 13:05 shows as 01:05 PM, and the
                            // slashes become the current culture's date separator.
                            return dateTimeDisplayObject.ToString( "MM/dd/yy hh:mm tt" );
                        }
                        catch(Exception)
                        {       
                            // A failed parse leaves the switch, and the raw string is shown below.
                            break;        
                        }

                    case DataType.Date:
                        try
                        {
                            // Expects exactly eight digits in year, month, day order, read with
                            // the invariant culture.
                            DateTime  dateDisplayObject = DateTime.ParseExact( propertyInfo.GetValue( row ).ToString( ), "yyyyMMdd", CultureInfo.InvariantCulture );
                            return dateDisplayObject.ToString( "MM/dd/yy" );
                        }
                        catch(Exception)
                        {       
                            break;        
                        }

                    case DataType.Custom:
                        if(dataType.CustomDataType == "Capacity")
                        {
                            // A value that is not a whole number, such as 1.5, is shown as size 0.
                            long displayObject = (long.TryParse( propertyInfo.GetValue( row ).ToString( ), out long size ) ? size : 0L);
                            return ByteSize.ToString(displayObject);
                        }


                        // A custom type other than Capacity also shows the raw string.
                        break;

                    default:
                        // unexpected data type
                        break;
                }

                return propertyInfo.GetValue( row ).ToString( );
            }
            else
            {   
                return propertyInfo.GetValue( row ).ToString( );
            }
        }

        /// <summary>
        /// Maps the table type to the CSS class that Build puts on the table.
        /// </summary>
        void SetClass( )
        {
            switch(_tableType)
            {
                case TableType.List:
                    Class = "list";
                    break;
                case TableType.EntityList:
                    Class = "entities";
                    break;
                case TableType.EntityProperties:
                    Class = "properties";
                    break;
                default:
                    Class = null;
                    break;
            }
        }
    }

    /// <summary>
    /// Builds tables of plain values: each row is a list of objects written in order, and headers
    /// come from strings or from the first model's type.
    /// </summary>
    public class xTableBuilder
    {
        readonly HtmlNode _parentNode;
        readonly TableType                _tableType;
        public IEnumerable<string> ColumnHeaders { get; private set; } = Array.Empty<string>();


        readonly    List<List<object>> _rows = new List<List<object>>();

        /// <summary>
        /// The class is always list here and there are no headers, so AddRow skips the entity
        /// column-count check.
        /// </summary>
        public xTableBuilder( HtmlNode parentNode, TableType tableType )
        {
            _parentNode = parentNode;
            _tableType  = tableType;

            ColumnHeaders = null;
            Class         = "list";
        }

        /// <summary>
        /// Entity lists need at least one header and property tables may have none. A plain list
        /// may carry headers and gets the entities class, like an entity list.
        /// </summary>
        public xTableBuilder( HtmlNode parentNode, TableType tableType, string[] columnHeaders )
        {
            if(tableType == TableType.EntityList && (columnHeaders == null || columnHeaders.Length == 0))
            {
                throw new ArgumentException( "Entity list tables must specify column headers." );
            }

            if((tableType == TableType.EntityProperties) && (columnHeaders != null && columnHeaders.Length != 0))
            {
                throw new ArgumentException( "Property tables can't specify column headers." );
            }

            _parentNode   = parentNode;
            _tableType    = tableType;
            ColumnHeaders = columnHeaders;

            Class = _tableType == TableType.EntityProperties ? "properties" : "entities";
        }

        /// <summary>
        /// The first model decides whether there are headers, so an empty sequence throws
        /// InvalidOperationException, and the sequence is enumerated more than once.
        /// </summary>
        public xTableBuilder( HtmlNode parentNode, IEnumerable<IEntityTableModel> entityTableModels )
        {
            _parentNode    = parentNode;
            _tableType     = TableType.EntityList;

            if(entityTableModels.First( ).bUseHeaders)
            {ColumnHeaders = AttributeHelpers.GetHeaderNames( entityTableModels.First( ).GetType( ) );}

            Class              = "entities";


            // Rows added this way skip the value-count checks of the params overload.
            foreach(var entityTableModel in entityTableModels)
            {
                AddRow(entityTableModel);
            }
        }

        public string Caption { get; private set; }

        public string Class { get; private set; }

        public string Note  { get; private set; }

        public xTableBuilder SetCaption( string caption )
        {
            if(!string.IsNullOrEmpty( caption ))
            {Caption = caption;}

            return this;
        }

        public xTableBuilder SetNote( string note )
        {
            if(!string.IsNullOrEmpty( note ))
            {Note = note;}

            return this;
        }

        /// <summary>
        /// With three headers, passing two values throws with the message 3 headers defined, 2
        /// values provided.
        /// </summary>
        public xTableBuilder AddRow( params object[] values )
        {
            if(_tableType == TableType.EntityList && ColumnHeaders != null && values.Count( ) != Enumerable.Count( ColumnHeaders ))
            {
                string headerName = Enumerable.Count( ColumnHeaders ) == 1 ? "header" : "headers";
                string valueName  = values.Length == 1 ? "value" : "values";

                throw new ArgumentException( $"Row has incorrect number of values: {Enumerable.Count( ColumnHeaders )} {headerName} defined, {values.Length} {valueName} provided." );
            }

            if(_tableType == TableType.EntityProperties && values.Length != 2)
            {
                throw new ArgumentException( "Property tables must have exactly two values per row: the property name and the property value." );
            }

            // Zero values pass this check and give an empty row.
            if(_tableType == TableType.List && values.Length > 1)
            {
                throw new ArgumentException( "Simple list tables must have exactly one value per row." );
            }

            // Copies the values, so later changes to the caller's array do not reach the row.
            _rows.Add( new List<object>( values ) );
            return this;
        }

        public xTableBuilder AddRow( IEntityTableModel tableModel )
        {
            // Takes whatever GetPropertyValues returns, with no check against the column headers.
            _rows.Add( new List<object>( tableModel.GetPropertyValues( ) ) );
            return this;
        }

        internal IEnumerable<IEnumerable<object>> Rows => _rows;

        public void Build( )
        {
            var table = _parentNode.OwnerDocument.CreateElement( "table" );
            _parentNode.AppendChild( table );

            if(Class != null)
            {table.AddClass( Class );}

            if(Caption != null)
            {
                var captionNode     = _parentNode.OwnerDocument.CreateElement( "caption" );
                table.AppendChild( captionNode );

                var captionText     = _parentNode.OwnerDocument.CreateElement( "h3" );
                captionText.InnerHtml = Caption;
                captionNode.AppendChild( captionText );
            }

            // Header text goes in as markup, unlike the encoded body cells.
            if(ColumnHeaders != null)
            {
                var headers   = _parentNode.OwnerDocument.CreateElement( "thead" );
                table.AppendChild( headers );

                var headerRow = _parentNode.OwnerDocument.CreateElement( "tr" );
                headers.AppendChild( headerRow );

                foreach(string columnHeader in ColumnHeaders)
                {
                    var headerCell = _parentNode.OwnerDocument.CreateElement( "th" );
                    headerRow.AppendChild( headerCell );
                    headerCell.InnerHtml = columnHeader;
                }
            }

            var tableBody = _parentNode.OwnerDocument.CreateElement( "tbody" );
            table.AppendChild( tableBody );

            foreach(IEnumerable<object> rowData in Rows)
            {
                var row = _parentNode.OwnerDocument.CreateElement( "tr" );
                tableBody.AppendChild( row );

                foreach(object valueObject in rowData)
                {
                    var cell = _parentNode.OwnerDocument.CreateElement( "td" );
                    // The null-conditional call lets a null value through without calling ToString
                    // on it.
                    cell.InnerHtml = WebUtility.HtmlEncode( valueObject?.ToString( ) );
                    row.AppendChild( cell );
                }
            }

            if(Note != null)
            {
                var note     = _parentNode.OwnerDocument.CreateElement( "footer" );
                note.InnerHtml = Note;
                note.AddClass( "note" );
                table.ParentNode.AppendChild( note );
            }
        }
    }
}
