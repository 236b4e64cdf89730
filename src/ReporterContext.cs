/*
 * A per-reporter handle that Host creates. It forwards log lines to the shared ReportWriter,
 * exposes the shared summary table and hands out TableBuilders whose tables land in the reporter's
 * own section. The nav link and section are created on first use of ContextNode, so a reporter
 * that builds no table adds neither. All builders from one context share one section.
 */
using System;
using System.Linq;
using Diagnostics.Attributes;
using Diagnostics.Models;
using Diagnostics.Reporters;
using HtmlAgilityPack;

namespace Diagnostics
{
    public class ReporterContext
    {
        ReportWriter _writer;
        readonly Type _type;
        readonly string _outputPath;

        internal string OutputPath => _outputPath;

        internal ReporterContext( ReportWriter reportWriter, Type type, string outputPath )
        {
            _writer = reportWriter;
            _type   = type;
            _outputPath = outputPath;
        }

        HtmlNode ContextNode
        {
            get
            {
                // The link is marked separate only when the reporter type itself, not a base type,
                // carries exactly NavSepAttribute, and the link id is the type's simple name.
                if(_navNode == null)
                {_navNode = _writer.CreateNav( NameHelper.GetNameForType( _type ), _type.Name, _type.GetCustomAttributes( false ).Any( t => t.GetType( ) == typeof( NavSepAttribute ) ) );}

                if(_node == null)
                {_node = _writer.CreateSection( NameHelper.GetNameForType( _type ), _type.Name );}

                return _node;
            }
        }

        HtmlNode _navNode;
        HtmlNode _node;

        public TableBuilder<IEntityTableModel> CreateListTableBuilder( ) => new TableBuilder<IEntityTableModel>( ContextNode,
                                                                                                                 TableType.List );

        public TableBuilder<IPropertyModel> CreatePropertyTableBuilder( ) => new TableBuilder<IPropertyModel>( ContextNode,
                                                                                                               TableType.EntityProperties );

        /// <summary>
        /// These two overloads let TableBuilder pick the table type from the row objects.
        /// </summary>
        public TableBuilder<IPropertyModel> CreatePropertyTableBuilder( System.Collections.Generic.IEnumerable<IPropertyModel> propertyTableModel )
            => new TableBuilder<IPropertyModel>( ContextNode, propertyTableModel );

        public TableBuilder<IEntityTableModel> CreateEntityTableBuilder( System.Collections.Generic.IEnumerable<IEntityTableModel> entityTableModels )
            => new TableBuilder<IEntityTableModel>( ContextNode, entityTableModels );

        public void Log( string message ) => _writer.Log( message );

        public TableBuilder<IPropertyModel> SummaryTable => _writer.SummaryTable;
    }
}
