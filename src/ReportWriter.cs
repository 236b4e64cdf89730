/*
 * Builds an HTML report inside a template document that must hold elements with the ids reports,
 * reports-nav, computerName and timestamp. Nav links and sections are queued as detached nodes
 * while reporters run, and the constructor queues Summary first. SaveAs builds the summary table
 * and queues a log section last. It then replaces the contents of the two container elements with
 * the queued nodes, fills in the machine name and time, and writes the file. Log entries stay in
 * memory with UTC times and appear only in the saved file.
 */
using System;
using System.Collections.Generic;
using System.Net;
using HtmlAgilityPack;
using IXDEFEN.Core;

namespace Diagnostics
{
    public class ReportWriter : Disposable
    {
        readonly HtmlDocument _document;

        /// <summary>
        /// Detached nodes in creation order; only SaveAs puts them into the document.
        /// </summary>
        readonly List<HtmlNode> _reportSectionNodes = new List<HtmlNode>( );
        readonly List<HtmlNode> _reportNavNodes = new List<HtmlNode>( );

        readonly HtmlNode _reportsNode;
        readonly HtmlNode _reportsNavNode;
        readonly HtmlNode _summarySectionNode;

        readonly List<Tuple<DateTime, string>> _logEntries = new List<Tuple<DateTime, string>>( );

        public ReportWriter( HtmlDocument document )
        {
            _document = document;

            _reportsNode    = _document.GetElementbyId( "reports" );
            _reportsNavNode = _document.GetElementbyId( "reports-nav" );

            // Queued before any reporter runs, so Summary is the first link and the first section,
            // which are the ones marked selected at save.
            CreateNav( "Summary", "summary", false );
            _summarySectionNode = CreateSection( "Summary", "summary" );

            // Built only in SaveAs, so reporters can add summary rows until then.
            SummaryTable = new TableBuilder<Models.IPropertyModel>( _summarySectionNode, TableType.EntityProperties );
        }

        public TableBuilder<Models.IPropertyModel> SummaryTable  { get; }

        /// <summary>
        /// With separate set, an hr goes in before the link. The returned link is not yet in the
        /// document.
        /// </summary>
        internal HtmlNode CreateNav( string title, string forID, bool separate )
        {
            var nav = _document.CreateElement( "a" );
            nav.SetAttributeValue( "href", $"section-{forID}" );
            nav.InnerHtml = title;
            if(separate)
            {_reportNavNodes.Add( _document.CreateElement( "hr" ) );}
            _reportNavNodes.Add( nav );

            return nav;
        }

        /// <summary>
        /// Returns the inner content div rather than the section, so tables built into it sit below
        /// the heading.
        /// </summary>
        internal HtmlNode CreateSection( string title, string id )
        {
            var section = _document.CreateElement( "section" );
            section.SetAttributeValue( "id", $"section-{id}" );

            var      heading       = _document.CreateElement( "h2" );
            heading.InnerHtml = title;
            section.AppendChild( heading );

            var      content       = _document.CreateElement( "div" );
            content.AddClass( "content" );
            section.AppendChild( content );

            _reportSectionNodes.Add( section );

            return content;
        }

        public void Log( string message )
        {
            _logEntries.Add( new Tuple<DateTime, string>( DateTime.UtcNow, message ) );
        }

        public void SaveAs( string filePath )
        {
            string computerName = Environment.MachineName;

            DateTime timestamp = DateTime.UtcNow;

            // Order matters: UpdateLog must queue its link and section before the two update steps
            // attach the queues, and entries logged after this point are not shown.
            SummaryTable.Build( );
            UpdateLog( );
            UpdateNavNodes( );
            UpdateReportNodes( );

            _document.GetElementbyId( "computerName" ).InnerHtml = WebUtility.HtmlEncode( computerName );
            // The UTC time is formatted with the current culture's general pattern and has no zone
            // marker.
            _document.GetElementbyId( "timestamp" ).InnerHtml    = timestamp.ToString( "G" );

            _document.Save( filePath );
        }

        void UpdateLog( )
        {
            CreateNav( "Report logs", "Log", false );

            var logSection = CreateSection( "Report logs", "Log" );

            var table = _document.CreateElement( "table" );
            table.AddClass( "properties" );
            logSection.AppendChild( table );

            var tableBody = _document.CreateElement( "tbody" );
            table.AppendChild( tableBody );

            foreach(Tuple<DateTime, string> logEntry in _logEntries)
            {
                var row = _document.CreateElement( "tr" );
                tableBody.AppendChild( row );

                var timestampCell = _document.CreateElement( "td" );
                timestampCell.InnerHtml = logEntry.Item1.ToString( "O" );
                row.AppendChild( timestampCell );

                var logMessageCell = _document.CreateElement( "td" );
                logMessageCell.InnerHtml = WebUtility.HtmlEncode( logEntry.Item2 );
                // Entries that start with Error, as Host writes them for a failing reporter, are
                // indented and bold.
                if(logEntry.Item2.StartsWith( "Error" ))
                {logMessageCell.SetAttributeValue( "Style", "Padding-Left: 2em; Font-Weight: bold;" );}

                row.AppendChild( logMessageCell );
            }
        }

        void UpdateReportNodes( )
        {
            _reportsNode.RemoveAllChildren( );

            foreach(HtmlNode reportSectionNode in _reportSectionNodes)
            {
                _reportsNode.AppendChild( reportSectionNode );
            }

            _reportsNode.FirstChild.AddClass( "selected" );
        }

        void UpdateNavNodes( )
        {
            _reportsNavNode.RemoveAllChildren( );

            foreach(HtmlNode navNode in _reportNavNodes)
            {
                _reportsNavNode.AppendChild( navNode );
            }

            _reportsNavNode.FirstChild.AddClass( "selected" );

            // Separators go after Summary and before Report logs. Summary, A, B, Report logs
            // becomes Summary, hr, A, B, hr, Report logs, while Summary and Report logs alone get
            // only the first hr.
            if(_reportsNavNode.ChildNodes.Count > 1)
            {_reportsNavNode.ChildNodes.Insert( 1, _document.CreateElement( "hr" ) );}

            if(_reportsNavNode.ChildNodes.Count > 3)
            {_reportsNavNode.ChildNodes.Insert( _reportsNavNode.ChildNodes.Count - 1, _document.CreateElement( "hr" ) );}
        }

        protected override void Dispose( bool disposing )
        {
        }
    }
}
