/*
 * Reads registry keys into RegistryItemModel trees: OutputKeys resolves each path's hive, and
 * OutputKey opens the key, collects values through OutputValues and ConvertValue, and recurses
 * into subkeys unless NonRecursive is set. Failures are logged through context.Log and skipped, so
 * one bad key or value does not stop the rest.
 */
using Diagnostics.Models;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Diagnostics.Reporters.Helpers
{
	internal static class RegistryOutput
	{
		[Flags]
		internal enum OutputOptions
		{
			Default = 0x0,
			IncludeKeyPathsInOutput = 0x1,
			IncludeBoth32And64Bit = 0x2,
			NonRecursive = 0x4
		}

		#region Private Methods

		internal static List<RegistryItemModel> OutputKeys(ReporterContext context, OutputOptions options, params string[] keyPaths)
		{
			var result = new List<RegistryItemModel>();

			foreach (var keyPath in keyPaths)
			{
				try
				{
					// Without the 32/64 flag this is a one-element array holding
					// default(RegistryView), which is RegistryView.Default, so a single pass runs.
					var registryViews = options.HasFlag(OutputOptions.IncludeBoth32And64Bit) ? new[] { RegistryView.Registry32, RegistryView.Registry64 } : new RegistryView[1];
					foreach (var registryView in registryViews)
					{
						try
						{
							// Headers are added only for the explicit 32-bit or 64-bit views, so
							// with the Default view this flag adds nothing.
							if (options.HasFlag(OutputOptions.IncludeKeyPathsInOutput))
							{
								if (registryView == RegistryView.Registry32)
								{
									result.Add(new RegistryItemModel("(32-bit)", keyPath));
								}
								else if (registryView == RegistryView.Registry64)
								{
									result.Add(new RegistryItemModel("(64-bit)", keyPath));
								}
							}

							var rootKey = GetRootKey(keyPath, registryView);
							// Drops the hive segment: "HKLM\SOFTWARE\X" gives "SOFTWARE\X", which
							// is then opened below the hive's base key.
							var subkeyPath = keyPath.Substring(keyPath.IndexOf('\\') + 1);
							var recursive = !options.HasFlag(OutputOptions.NonRecursive);
							var registryItem = OutputKey(context, rootKey, subkeyPath, recursive);

							if (registryItem != null)
							{
								result.Add(registryItem);
							}
						}
						catch (Exception ex)
						{
							context.Log("Error: " + ex.Message);
						}
					}
				}
				catch (Exception ex)
				{
					context.Log("Error: " + ex.Message);
				}
			}

			return result;
		}

		private static RegistryItemModel OutputKey(ReporterContext context, RegistryKey rootKey, string subkeyPath, bool recursive)
		{
			// OpenSubKey opens the key read-only and returns null when it is missing; null is
			// logged and returned, and callers skip it.
			var key = rootKey.OpenSubKey(subkeyPath);
			if (key == null)
			{
				context.Log("Error, subkey not found: " + subkeyPath);
				return null;
			}

			using (key)
			{
				// key.Name is the full path, e.g. "HKEY_LOCAL_MACHINE\SOFTWARE\X", so Path becomes
				// "HKEY_LOCAL_MACHINE\SOFTWARE" and Key becomes "X".
				var keyPath = key.Name.Substring(0, key.Name.LastIndexOf('\\'));
				var keyItem = new RegistryItemModel(key.Name.Split('\\').Last(), keyPath)
				{
					Properties = OutputValues(context, key)
				};

				if (recursive)
				{
					// Children are sorted with the default string comparer and opened relative to
					// this key; a failing child is logged and its siblings are kept.
					foreach (var subkeyName in key.GetSubKeyNames().OrderBy(name => name))
					{
						try
						{
							var subKeyItem = OutputKey(context, key, subkeyName, recursive);
							if (subKeyItem != null)
							{
								keyItem.SubKeys.Add(subKeyItem);
							}
						}
						catch (Exception ex)
						{
							context.Log(string.Format("Error outputting Key: {0}<br>{1}", key, ex.Message));
						}
					}
				}

				return keyItem;
			}
		}

		private static List<(string Name, string Value)> OutputValues(ReporterContext context, RegistryKey key)
		{
			var result = new List<(string Name, string Value)>();

			foreach (var valueName in key.GetValueNames())
			{
				try
				{
					var value = key.GetValue(valueName);

					// The unnamed default value has an empty name and is left out, though GetValue
					// still runs before this check.
					if (!string.IsNullOrEmpty(valueName))
					{
						result.Add((valueName, ConvertValue(value)));
					}
				}
				catch (Exception ex)
				{
					context.Log(string.Format("Error retrieving Key value: {0}<br>{1}", key, ex.Message));
				}
			}

			return result;
		}

		/// <summary>
		/// Turns a registry value into display text; arrays are joined with ", ", so byte[] {1, 2,
		/// 255} becomes "1, 2, 255".
		/// </summary>
		private static string ConvertValue(object value)
		{
			if (value is string[] entries)
			{
				return string.Join(", ", entries);
			}
			if (value is ushort[] wEntries)
			{
				return string.Join(", ", wEntries);
			}
			if (value is byte[] bEntries)
			{
				return string.Join(", ", bEntries);
			}
			// Scalars such as DWORD ints use ToString; a null value throws here, and OutputValues
			// logs the error.
			return value.ToString();
		}

		#endregion

		#region private method

		private static RegistryKey GetRootKey(string keyPath, RegistryView registryView)
		{
			var root = keyPath.Split('\\').First();
			switch (root)
			{
				case "HKCR":
				case "HKEY_CLASSES_ROOT":
					return RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, registryView);
				case "HKLM":
				case "HKEY_LOCAL_MACHINE":
					return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView);
				case "HKCU":
				case "HKEY_CURRENT_USER":
					return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, registryView);
				default:
					// Any other root, e.g. "HKU", throws, and OutputKeys catches and logs the
					// exception.
					throw new ArgumentException(string.Format("Unknown registry root: \"{0}\"", root));
			}
		}

		#endregion
	}
}
