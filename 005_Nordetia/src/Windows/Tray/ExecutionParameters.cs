/*
 * Turns the process's command-line arguments into five read-only settings: silent mode, campaign,
 * two API URLs and a file path. Only the constructor sets them, through private setters, and
 * callers read them through the public getters. Parsing first drops any argument that names the
 * entry assembly. A lone argument that points to an existing file is taken as the file path.
 * Otherwise each argument is read as a name=value pair or checked against the silent flag.
 */
using System;
using System.Runtime.CompilerServices;

namespace Nordetia.Windows.Tray
{
	internal class ExecutionParameters
	{
		private bool silentMode;

		private string campaign;

		private string detCvApiUrl = null;

		private string recPcaApiUrl = null;

		private string filePath = null;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool GetSilentMode()
		{
			return silentMode;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void SetSilentMode(bool value)
		{
			silentMode = value;
		}

		public string Campaign
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return campaign;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			private set
			{
				campaign = value;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public string GetDetCvApiUrl()
		{
			return detCvApiUrl;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void SetDetCvApiUrl(string value)
		{
			detCvApiUrl = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public string GetRecPcaApiUrl()
		{
			return recPcaApiUrl;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void SetRecPcaApiUrl(string value)
		{
			recPcaApiUrl = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public string GetFilePath()
		{
			return filePath;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void SetFilePath(string value)
		{
			filePath = value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public ExecutionParameters(string[] args)
		{
			// Null or empty args leave every value at its default: not silent, no campaign, and
			// both URLs and the file path null.
			bool hasArgs = args != null && args.Length != 0;
			if (hasArgs)
			{
				args = RemoveEntryAssemblyArguments(args);
				bool parseNamedArguments = true;
				// A lone argument that names an existing file is taken as the file path, and
				// named parsing is then skipped.
				bool singleArgument = args.Length == 1;
				if (singleArgument)
				{
					string path = args[0];
					// The lone argument must contain at least one of two marker strings before the
					// file system is checked.
					bool looksLikePath = path.Contains(StringTable.StringTable.GetResourceString(3198)) || path.Contains(StringTable.StringTable.GetResourceString(3204));
					if (looksLikePath)
					{
						try
						{
							// The FileInfo constructor can throw on a malformed path, and the
							// empty catch then leaves named parsing switched on.
							bool exists = new System.IO.FileInfo(path).Exists;
							if (exists)
							{
								// The same resource string is stripped from the file path and both
								// URLs, but not from the campaign value.
								SetFilePath(path.Replace(StringTable.StringTable.GetResourceString(3210), ""));
								parseNamedArguments = false;
							}
						}
						catch
						{
						}
					}
				}
				if (parseNamedArguments)
				{
					foreach (string argument in args)
					{
						try
						{
							bool isNamed = argument.Contains(StringTable.StringTable.GetResourceString(3216));
							if (isNamed)
							{
								// A pair must split into exactly two parts, so "a=b=c" gives three
								// parts and is ignored as a whole.
								string[] parts = argument.Split(new char[]
								{
									'='
								});
								bool isPair = parts.Length == 2;
								if (isPair)
								{
									string name = parts[0];
									string value = parts[1];
									string key;
									// Only the name is lowercased before it is compared, and the
									// value keeps its original case. Unknown names are skipped,
									// and a repeated name overwrites the earlier value.
									if ((key = name.ToLower()) != null)
									{
										if (!(key == StringTable.StringTable.GetResourceString(3222)))
										{
											if (!(key == StringTable.StringTable.GetResourceString(3246)))
											{
												if (!(key == StringTable.StringTable.GetResourceString(3276)))
												{
													if (key == StringTable.StringTable.GetResourceString(3308))
													{
														SetFilePath(value.Replace(StringTable.StringTable.GetResourceString(3210), ""));
													}
												}
												else
												{
													this.SetRecPcaApiUrl(value.Replace(StringTable.StringTable.GetResourceString(3210), ""));
												}
											}
											else
											{
												this.SetDetCvApiUrl(value.Replace(StringTable.StringTable.GetResourceString(3210), ""));
											}
										}
										else
										{
											this.Campaign = value;
										}
									}
								}
							}
						}
						catch
						{
						}
						// This exact, case-sensitive test of the whole argument sits outside the
						// try, so it runs for every argument, whether or not it was a pair.
						bool isSilent = argument == StringTable.StringTable.GetResourceString(3326);
						if (isSilent)
						{
							this.SetSilentMode(true);
						}
					}
				}
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private string[] RemoveEntryAssemblyArguments(string[] args)
		{
			// Any argument ending in the entry assembly's name plus a resource suffix is dropped,
			// ignoring case.
			string entrySuffix = System.Reflection.Assembly.GetEntryAssembly().GetName().Name + StringTable.StringTable.GetResourceString(3342);
			System.Collections.Generic.List<string> result = new System.Collections.Generic.List<string>();
			bool hasArgs = args != null && args.Length != 0;
			if (hasArgs)
			{
				foreach (string argument in args)
				{
					bool keep = !argument.EndsWith(entrySuffix, StringComparison.InvariantCultureIgnoreCase);
					if (keep)
					{
						result.Add(argument);
					}
				}
			}
			// If every argument is dropped, the empty array leaves every setting at its default.
			return result.ToArray();
		}
	}
}
