/*
 * Renders registry snapshot models as property tables, one per key, captioned with the key name or
 * a chosen property value, with the registry path as the note. Both OutputDetails overloads pass
 * each table to Output, which fills rows from the model's properties and builds only tables that
 * have rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Diagnostics.Models;
using Microsoft.Win32;
using IXDEFEN.Helpers;

namespace Diagnostics.Reporters
{
    public class BaseRegistryReporter
    {
        /// <summary>
        /// Flat pass: only the listed models are rendered, and their SubKeys are not visited.
        /// </summary>
        public static void OutputDetails(ReporterContext context, List<RegistryItemModel> models)
        {
            foreach (var model in models)
            {
                var table = context.CreatePropertyTableBuilder()
                    .SetCaption(model.Key)
                    .SetNote(model.Path);

                Output(model, table);

            }
        }
        public static void OutputDetails(ReporterContext context, List<RegistryItemModel> models, string propertyForCaption, string categoryFilter)
        {
            foreach (var model in models)
            {

                // A key whose name contains categoryFilter gets a caption-only table, and its
                // subkeys are skipped. With filter "Temp", key "TempCache" is collapsed while
                // "Cache" is expanded. An empty filter matches every key.
                if (!model.Key.Contains(categoryFilter))
                {
                    //not exclude model, output and nest further
                    var table = context.CreatePropertyTableBuilder()
                        .SetCaption(!string.IsNullOrEmpty(model.Properties.FirstOrDefault(x => x.Name == propertyForCaption).Value) ? model.Properties.First(x => x.Name == propertyForCaption).Value : model.Key)
                        .SetNote(model.Path);

                    Output(model, table);

                    OutputDetails(context, model.SubKeys, propertyForCaption, categoryFilter);
                }
                else
                {
                    context.CreatePropertyTableBuilder()
                        .SetCaption(model.Key)
                        .Build();
                }
            }
        }

        private static void Output(RegistryItemModel model, TableBuilder<IPropertyModel> table)
        {
            foreach (var item in model.Properties)
            {
                table.AddRow(item.Name, item.Value);
            }

            // A model with no properties yields no table at all, so its caption and note are
            // dropped as well.
            if (table.Rows.Count() > 0)
            {
                table.Build();

            }
        }
    }
}
