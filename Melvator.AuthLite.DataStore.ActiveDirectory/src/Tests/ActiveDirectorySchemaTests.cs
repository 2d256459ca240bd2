/*
 * Checks the embedded LDIF schema templates against the data store's code. Each record must add
 * one object under {BaseDN}, and each schema name constant the store defines must have a record
 * with the matching OID. Every attribute a class may contain must also be defined. The second test
 * checks how the store's configuration fills in the domain controller and partition when settings
 * leave them out, using a stub settings source and a configuration with a fixed domain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using Melvator.AuthLite.DataStore.ActiveDirectory.Configuration;
using Melvator.Configuration;
using NUnit.Framework;

namespace Melvator.AuthLite.DataStore.ActiveDirectory.Tests
{
	[TestFixture]
	public class ActiveDirectorySchemaTests
	{
		private const string RESOURCE_PREFIX = "Melvator.AuthLite.DataStore.ActiveDirectory.Ldif.";

		/// <summary>
		/// Splits a template into records the way LdifBuilder does: a "dn" line starts a record.
		/// </summary>
		private static List<ILookup<string, string>> ReadRecords(string template)
		{
			// This returns null when the name matches no embedded resource, which the next assert
			// reports.
			Stream stream = typeof(LdifBuilder).Assembly.GetManifestResourceStream(RESOURCE_PREFIX + template);
			Assert.IsNotNull(stream, template + " is not embedded");
			var records = new List<List<string[]>>();
			using (var reader = new StreamReader(stream))
			{
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					line = line.Trim();
					if (line.Length == 0 || line.StartsWith("#"))
						continue;
					// Splitting at the first colon only keeps any later colons in the value; both
					// name and value are trimmed.
					string[] parts = line.Split(new[] { ':' }, 2).Select(p => p.Trim()).ToArray();
					if (parts[0] == "dn")
						records.Add(new List<string[]>());
					// The file must begin with a dn line; otherwise Last finds no record and
					// throws.
					records.Last().Add(parts);
				}
			}
			// A lookup keeps repeated names, so a class's several mayContain lines all stay under
			// one key.
			return records.Select(r => r.ToLookup(p => p[0], p => p[1])).ToList();
		}

		[Test]
		public void TemplatesDefineEveryNameTheStoreUsesWithItsOid()
		{
			var attributes = ReadRecords("AuthLiteSchemaTemplate-Attributes.ldif");
			var classes = ReadRecords("AuthLiteSchemaTemplate.ldif");
			foreach (var record in attributes.Concat(classes))
			{
				// LdifBuilder needs these to add each schema object under {BaseDN}.
				Assert.AreEqual("add", record["changetype"].Single());
				Assert.IsTrue(record["dn"].Single().EndsWith(",{BaseDN}"));
				Assert.AreEqual(1, record["cn"].Count());
			}

			var oids = typeof(Oid).GetFields().ToDictionary(f => f.Name.Replace("_", ""), f => (string)f.GetValue(null));
			// Only literal constants whose value starts with melvatorAuthLite count, which leaves
			// out any other SCHEMA_ constants.
			var names = typeof(ActiveDirectoryDataStore).GetFields(BindingFlags.NonPublic | BindingFlags.Static)
				.Where(f => f.IsLiteral && f.Name.StartsWith("SCHEMA_") && ((string)f.GetValue(null)).StartsWith("melvatorAuthLite"))
				.ToList();
			Assert.AreEqual(12, names.Count);
			foreach (FieldInfo field in names)
			{
				// SCHEMA_KEY_CLASS pairs with Oid.AUTH_LITE_CLASS_KEY, SCHEMA_PROP_AESKEY with AUTH_LITE_ATT_AES_KEY.
				bool isClass = field.Name.EndsWith("_CLASS");
				// For SCHEMA_KEY_CLASS, removing SCHEMA_ and _CLASS leaves KEY, giving
				// AUTHLITECLASSKEY. SCHEMA_PROP_AESKEY leaves AESKEY, giving AUTHLITEATTAESKEY.
				// These match the Oid field names with underscores removed.
				string oid = isClass
					? oids["AUTHLITECLASS" + field.Name.Replace("SCHEMA_", "").Replace("_CLASS", "")]
					: oids["AUTHLITEATT" + field.Name.Replace("SCHEMA_PROP_", "")];
				// Single fails if a name is defined by no record or by more than one.
				var record = (isClass ? classes : attributes).Single(r => r["lDAPDisplayName"].Single() == (string)field.GetValue(null));
				Assert.AreEqual(isClass ? "classSchema" : "attributeSchema", record["objectClass"].Single());
				Assert.AreEqual(oid, record[isClass ? "governsID" : "attributeID"].Single(), field.Name);
			}

			// The class template is imported second: every attribute a class names comes from the first.
			var defined = attributes.Select(r => r["lDAPDisplayName"].Single()).ToList();
			CollectionAssert.IsSubsetOf(classes.SelectMany(r => r["mayContain"]).Distinct().ToList(), defined);
			// A key entry may hold every attribute the store writes for a key.
			var keyClass = classes.Single(r => r["lDAPDisplayName"].Single() == "melvatorAuthLiteKey");
			CollectionAssert.IsSubsetOf(ActiveDirectoryDataStore.BuildPropertyNames(AuthLiteKey.Fields.All), keyClass["mayContain"].ToList());
		}

		private class Settings : ConfigurationBase
		{
			public readonly Dictionary<string, string> Values = new Dictionary<string, string>();
			/// <summary>
			/// Unset names read as null, since TryGetValue leaves v null when the name is missing.
			/// </summary>
			public override string this[string name] { get { string v; Values.TryGetValue(name, out v); return v; } }
			public override IEnumerable<IConfiguration> Children { get { yield break; } }
			public override IConfiguration GetChild(string name) { return null; }
			public override void Dispose() { }
		}

		private class DomainConfiguration : ActiveDirectoryDataStoreConfiguration
		{
			/// <summary>
			/// A fixed domain lets the default partition be checked without a real domain.
			/// </summary>
			protected override string GetDomainDN() { return "DC=corp,DC=example"; }
		}

		[Test]
		public void ConfigurationDefaultsWithoutAndWithADomain()
		{
			// Under Mono no computer domain can be found: the DC is this host, the partition unknown.
			var store = new ActiveDirectoryDataStore();
			var settings = new Settings();
			store.Configure(settings);
			Assert.AreEqual(Dns.GetHostName(), store.Config.DomainControllerName);
			Assert.Throws<DataStoreException>(() => { string p = store.Config.PartitionName; });

			settings.Values[ActiveDirectoryDataStore.CONFIG_DC_NAME] = "dc1";
			settings.Values[ActiveDirectoryDataStore.CONFIG_DC_PARTITION] = "DC=AuthLite,DC=x";
			// Configuring again with the settings filled in replaces the defaults with the given
			// values.
			store.Configure(settings);
			Assert.AreEqual("dc1", store.Config.DomainControllerName);
			Assert.AreEqual("DC=AuthLite,DC=x", store.Config.PartitionName);

			var withDomain = new DomainConfiguration();
			// The default partition is DC=AuthLite placed in front of the domain's DN.
			Assert.AreEqual("DC=AuthLite,DC=corp,DC=example", withDomain.PartitionName);
		}
	}
}
