using System;
using System.IO;
using System.Collections.Generic;
using System.DirectoryServices;
using log4net;

namespace Melvator.AuthLite.DataStore.ActiveDirectory
{
	/// <summary>
	/// This class is an LDIF parser and transform
	/// that will apply LDIF code to an existing
	/// Active Directory or ADAM installation.
	/// </summary>
	public class LdifBuilder
	{
		#region Constructor
		public LdifBuilder() { }
		#endregion

		#region Fields
		private static readonly ILog log = LogManager.GetLogger(typeof(LdifBuilder));

		private static readonly char[] LDIF_PART_SEPARATOR = new char[] { ':' };
		private const string VAR_BASE_DN = "{BaseDN}";

		private string baseDn;
		private bool ignoreAlreadyExists = false;
		#endregion

		#region Properties
		/// <summary>
		/// Gets or sets the Base Distinguished Name.
		/// All instances of "{BaseDN}" in the .ldif stream will be replaced by this value.
		/// </summary>
		public string BaseDn {
			get { return baseDn; }
			set { baseDn = value; }
		}
		/// <summary>
		/// <para>If this is true, a DirectoryServicesCOMException
		/// thrown from committing a new LDIF object will be
		/// silently ignored if the HRESULT is -2147019886.</para>
		/// 
		/// <para>The default for this property is false.</para>
		/// </summary>
		public bool IgnoreObjectAlreadyExists {
			get { return ignoreAlreadyExists; }
			set { ignoreAlreadyExists = value; }
		}
		#endregion

		#region Operations
		/// <summary>
		/// Imports LDIF data from a given TextReader into a given
		/// LDIF directory entry.
		/// </summary>
		public void ImportLdif(TextReader reader, DirectoryEntry parentEntry)
		{
			// Lines are collected into one record until the next "dn" line starts another. Blank
			// and "#" lines are skipped without ending a record.
			string line = reader.ReadLine();
			Dictionary<string, IList<string>> attributeMap = new Dictionary<string, IList<string>>();
			while (line != null)
			{
				line = line.Trim();

				// skip comments and empty lines
				if (line.Length != 0 && !(line.StartsWith("#")))
				{
					// The placeholder is replaced before splitting, so "{BaseDN}" in names and
					// values is substituted alike. A null BaseDn removes the placeholder.
					line = line.Replace(VAR_BASE_DN, baseDn);
					// Splits at the first colon only, so a value that itself contains ':' stays
					// whole. A line with no colon maps its name to a null value.
					string[] lineParts = line.Split(LDIF_PART_SEPARATOR, 2);

					string name = lineParts[0].Trim();
					string value = (lineParts.Length == 1) ? null : lineParts[1].Trim();

					// detect segment boundaries
					if (name == "dn" && attributeMap.ContainsKey("dn"))
					{
						CommitObject(parentEntry, attributeMap);
						attributeMap.Clear();
					}

					// map this name=value pair
					if (!attributeMap.ContainsKey(name))
						attributeMap[name] = new List<string>();
					// Repeated names build up as multi-valued lists, e.g. two "add:" lines in one
					// modify record give two attribute names.
					attributeMap[name].Add(value);
				}
				
				line = reader.ReadLine();
			}

			// The last record has no following "dn", so it is committed here. Input with only
			// comments or blanks commits nothing.
			if (attributeMap.Count > 0)
			{
				CommitObject(parentEntry, attributeMap);
			}
		}


		//-----------
		// INTERNALS
		//-----------
		#region CommitObject
		private void CommitObject(DirectoryEntry parent, Dictionary<string, IList<string>> attributes)
		{
			// Every record needs "changetype", and add records also need "objectClass" and "cn"; a
			// missing key throws. Only the first value of each is used.
			if (attributes["changetype"][0] == "add")
			{
				string schemaClass = attributes["objectClass"][0];
				string cn = "CN=" + attributes["cn"][0];
				CommitNewObject(parent, attributes, cn, schemaClass);
			}
			else if (attributes["changetype"][0] == "modify")
			{
				string dn = attributes["dn"][0];
				// The relative name is the first RDN of the dn, e.g. "CN=foo,CN=Schema,..." gives
				// "CN=foo". The target must therefore be a direct child of parent.
				string cn = dn.Split(',')[0];
				CommitModification(parent, cn, attributes);
			}
			else
			{
				throw new Exception("Unsupported changeType: " + attributes["changetype"][0]);
			}
		}

		private void CommitNewObject(DirectoryEntry parent, Dictionary<string, IList<string>> attributes, string cn, string schemaClass)
		{
			try
			{
				log.InfoFormat("Building object: {0}", cn);
				using (DirectoryEntry e = parent.Children.Add(cn, schemaClass))
				{
					foreach (string name in attributes.Keys)
					{
						// skip LDIF only items
						if (name != "cn" && name != "dn" && name != "objectClass" && name != "changetype")
						{
							foreach (string v in attributes[name])
							{
								e.Properties[name].Add(v);
							}
						}
					}
					e.CommitChanges();
				}
				parent.CommitChanges();
			}
			catch (DirectoryServicesCOMException x)
			{
				// Only this error code, logged as an existing object, is swallowed, and only when
				// IgnoreObjectAlreadyExists is set.
				if (x.ErrorCode == -2147019886 && ignoreAlreadyExists)
				{
					log.Warn("Object already existed.  The error is being ignored, according to the configuration.");
				}
				else
				{
					throw;
				}
			}
		}
		private void CommitModification(DirectoryEntry parent, string cn, Dictionary<string, IList<string>> attributes)
		{
			log.InfoFormat("Modifying object: {0}", cn);
			using (DirectoryEntry e = parent.Children.Find(cn))
			{
				if (attributes.ContainsKey("add"))
				{
					// Values under "add" and "replace" are attribute names, and each named
					// attribute's own lines supply its values. A name with no value lines throws.
					foreach (string name in attributes["add"])
					{
						foreach (string v in attributes[name])
						{
							log.DebugFormat("Adding {0}: {1}", name, v);
							e.Properties[name].Add(v);
						}
					}
				}
				if (attributes.ContainsKey("replace"))
				{
					foreach (string name in attributes["replace"])
					{
						PropertyValueCollection propertyValues = e.Properties[name];
						// Existing values are cleared, so the attribute ends up holding only the
						// values from the LDIF.
						propertyValues.Clear();
						foreach (string v in attributes[name])
						{
							propertyValues.Add(v);
						}
					}
				}
				// All add and replace changes for one record go out in a single commit.
				e.CommitChanges();
			}
		}
		#endregion
		#endregion
	}
}
