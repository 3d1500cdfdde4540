/*
 * Exercises the IxdaFen store with xUnit: each test builds a fresh store, loads or writes keys,
 * and checks the values, the XML shape or the thrown Err number. Keys are slash-separated paths
 * under the root element, or relative to a given element. ErrOf turns an expected failure into its
 * Err.Number, so error cases compare as plain integers. The two tests that write temporary files
 * delete their directory at the end.
 */
using System;
using System.IO;
using System.Xml;
using Xunit;
using Err = IxdaFen.Err;
using Store = IxdaFen.IxdaFen;

namespace XMLHelper.Tests
{
	/// <summary>
	/// Public fields and a parameterless constructor let the store serialize this as an object
	/// value and read it back by type.
	/// </summary>
	public class Point
	{
		public int X;
		public int Y;
	}

	/// <summary>
	/// Without a parameterless constructor, storing an instance is expected to fail with Err 892.
	/// </summary>
	public class NoDefaultConstructor
	{
		public NoDefaultConstructor(int x) { }
	}

	public class IxdaFenTests
	{
		/// <summary>
		/// Assert.Throws requires exactly Err, not a subclass, and hands back the exception so its
		/// Number can be compared.
		/// </summary>
		private static int ErrOf(Action call)
		{
			return Assert.Throws<Err>(call).Number;
		}

		[Fact]
		public void OpenStore()
		{
			Store store = new Store();
			// A new store already holds an empty root element with a VR attribute of 2, before
			// anything is loaded.
			Assert.Equal("LMXMLsclib", store.GetDocument().DocumentElement.Name);
			Assert.Equal("2", store.GetDocument().DocumentElement.GetAttribute("VR"));

			// With one argument LoadXML takes XML text; a second argument of false also means
			// text, while true means a file path.
			Assert.True(store.LoadXML("<LMXMLsclib><a DATA=\"x\"/></LMXMLsclib>"));
			Assert.Equal("x", store.GetKey("a"));
			store.LoadXML("<LMXMLsclib><b DATA=\"y\"/></LMXMLsclib>", false);
			Assert.Equal("y", store.GetKey("b"));

			string dir = Directory.CreateTempSubdirectory().FullName;
			string file = Path.Combine(dir, "s.xml");
			File.WriteAllText(file, "<LMXMLsclib><c DATA=\"z\"/></LMXMLsclib>");
			Assert.True(store.LoadXML(file, true));
			// Loading from a file records it in useFile, and a second store given only useFile,
			// with nothing loaded, still reads the file's keys.
			Assert.Equal(file, store.useFile);
			Assert.Equal("z", store.GetKey("c"));
			Store other = new Store();
			other.useFile = file;
			Assert.Equal("z", other.GetKey("c"));

			// A failed file load gives 560 and leaves an empty root instead of the earlier
			// content; failed text loads give 561 and empty the root the same way.
			File.WriteAllText(file, "<bad");
			Assert.Equal(560, ErrOf(() => store.LoadXML(file, true)));
			Assert.Equal("LMXMLsclib", store.GetDocument().DocumentElement.Name);
			Assert.False(store.GetDocument().DocumentElement.HasChildNodes);
			store.LoadXML("<LMXMLsclib><a/></LMXMLsclib>");
			Assert.Equal(561, ErrOf(() => store.LoadXML("<bad")));
			Assert.False(store.GetDocument().DocumentElement.HasChildNodes);
			Assert.Equal(561, ErrOf(() => store.LoadXML("<bad", false)));
			Directory.Delete(dir, true);
		}

		[Fact]
		public void PutKeyMakesPathAndStoresValue()
		{
			Store store = new Store();
			// The missing settings and name elements are created, and the value is URL-encoded
			// into DATA: space becomes + and & becomes %26, so a b&c is stored as a+b%26c.
			store.PutKey("settings/name", null, "a b&c");
			XmlElement name = (XmlElement)store.GetDocument().SelectSingleNode("LMXMLsclib/settings/name");
			Assert.Equal("a+b%26c", name.GetAttribute("DATA"));

			// With a parent element the key is relative to it; an object value is stored as
			// serialized XML inside the encoded attribute, so the test decodes it before looking
			// for the X element.
			store.PutKey("point", (XmlElement)name.ParentNode, new Point { X = 3, Y = 4 });
			XmlElement point = (XmlElement)store.GetDocument().SelectSingleNode("LMXMLsclib/settings/point");
			Assert.Contains("<X>3</X>", System.Web.HttpUtility.UrlDecode(point.GetAttribute("DATA")));

			// A null value gives 988, an empty key 965, and a type without a parameterless
			// constructor 892.
			Assert.Equal(988, ErrOf(() => store.PutKey("a", null, null)));
			Assert.Equal(965, ErrOf(() => store.PutKey("", null, "v")));
			Assert.Equal(892, ErrOf(() => store.PutKey("a", null, new NoDefaultConstructor(1))));
		}

		[Fact]
		public void GetKeyReadsValue()
		{
			Store store = new Store();
			store.PutKey("settings/name", null, "a b&c");
			store.PutKey("settings/point", null, new Point { X = 3, Y = 4 });
			XmlElement settings = (XmlElement)store.GetDocument().DocumentElement.FirstChild;

			// GetKey returns the decoded string whether the path starts at the root or at
			// settings; passing a type returns the deserialized object instead.
			Assert.Equal("a b&c", store.GetKey("settings/name"));
			Assert.Equal("a b&c", store.GetKey("name", settings));
			Assert.Equal(4, ((Point)store.GetKey("settings/point", typeof(Point))).Y);
			Assert.Equal(3, ((Point)store.GetKey("point", settings, typeof(Point))).X);

			// A missing key gives 965 in every overload, a path naming the settings element itself
			// gives 559, and asking for a type the stored text cannot be read as gives 987.
			Assert.Equal(965, ErrOf(() => store.GetKey("missing")));
			Assert.Equal(965, ErrOf(() => store.GetKey("missing", settings)));
			Assert.Equal(965, ErrOf(() => store.GetKey("missing", typeof(Point))));
			Assert.Equal(965, ErrOf(() => store.GetKey("missing", settings, typeof(Point))));
			Assert.Equal(559, ErrOf(() => store.GetKey("settings")));
			Assert.Equal(559, ErrOf(() => store.GetKey("", settings)));
			Assert.Equal(559, ErrOf(() => store.GetKey("settings", typeof(Point))));
			Assert.Equal(559, ErrOf(() => store.GetKey("", settings, typeof(Point))));
			Assert.Equal(987, ErrOf(() => store.GetKey("settings/name", typeof(Point))));
			Assert.Equal(987, ErrOf(() => store.GetKey("name", settings, typeof(Point))));
		}

		[Fact]
		public void KeyExistsAnswersTrueOrFalse()
		{
			Store store = new Store();
			store.PutKey("settings/name", null, "v");
			XmlElement root = store.GetDocument().DocumentElement;

			Assert.True(store.KeyExists("settings/name"));
			Assert.False(store.KeyExists("settings/other"));
			Assert.True(store.KeyExists("name", (XmlElement)root.FirstChild));
			Assert.False(store.KeyExists("other", root));
			// A malformed path such as settings/[[ answers false rather than throwing, unlike
			// GetNodeByPattern, which throws 989.
			Assert.False(store.KeyExists("settings/[["));
			Assert.False(store.KeyExists("settings/[[", root));
		}

		[Fact]
		public void DelKeyRemovesKey()
		{
			Store store = new Store();
			store.PutKey("settings/a", null, "1");
			store.PutKey("settings/b", null, "2");
			XmlElement settings = (XmlElement)store.GetDocument().DocumentElement.FirstChild;

			// Only the named key is removed; deleting it again gives 965, and an empty key gives
			// 578 with or without a parent.
			store.DelKey("settings/a");
			Assert.False(store.KeyExists("settings/a"));
			store.DelKey("b", settings);
			Assert.False(store.KeyExists("settings/b"));

			Assert.Equal(965, ErrOf(() => store.DelKey("settings/a")));
			Assert.Equal(965, ErrOf(() => store.DelKey("a", settings)));
			Assert.Equal(578, ErrOf(() => store.DelKey("")));
			Assert.Equal(578, ErrOf(() => store.DelKey("", null)));
		}

		[Fact]
		public void SaveToFileWritesCurrentFile()
		{
			string dir = Directory.CreateTempSubdirectory().FullName;
			string file = Path.Combine(dir, "s.xml");
			Store store = new Store();
			// With no file ever loaded or saved, saving with no name or an empty name gives 567.
			Assert.Equal(567, ErrOf(() => store.SaveToFile()));
			Assert.Equal(567, ErrOf(() => store.SaveToFile("")));

			store.PutKey("a", null, "1");
			// Saving under a name sets useFile, so the later SaveToFile() overwrites the same
			// file, and reloading it shows the second value, 2.
			store.SaveToFile(file);
			Assert.Equal(file, store.useFile);
			store.PutKey("a", null, "2");
			store.SaveToFile();

			Store loaded = new Store();
			loaded.LoadXML(file, true);
			Assert.Equal("2", loaded.GetKey("a"));
			Directory.Delete(dir, true);
		}

		[Fact]
		public void PatternsFindElementAgain()
		{
			Store store = new Store();
			store.LoadXML("<LMXMLsclib><list><item DATA=\"a\"/><item DATA=\"b\"/></list></LMXMLsclib>");
			XmlElement list = (XmlElement)store.GetDocument().DocumentElement.FirstChild;
			XmlElement second = (XmlElement)list.LastChild;

			// GetPattern lists element names from the root; GetUnPattern adds each element's
			// 1-based position, so the second item becomes item[2].
			Assert.Equal("LMXMLsclib/list/item", store.GetPattern(second));
			Assert.Equal("LMXMLsclib[1]/list[1]/item[2]", store.GetUnPattern(second));
			// The indexed pattern leads back to the exact element; the plain pattern also works
			// for list because it is the only list under the root.
			Assert.Same(second, store.GetNodeByPattern(store.GetUnPattern(second)));
			Assert.Same(list, store.GetNodeByPattern(store.GetUnPattern(list)));
			Assert.Same(list, store.GetNodeByPattern(store.GetPattern(list)));

			Assert.Equal(988, ErrOf(() => store.GetPattern(null)));
			Assert.Equal(988, ErrOf(() => store.GetUnPattern(null)));
			Assert.Equal(989, ErrOf(() => store.GetNodeByPattern("[[")));
		}

		[Fact]
		public void CopyXMLCopiesSubtree()
		{
			Store store = new Store();
			store.LoadXML("<LMXMLsclib><a DATA=\"1\"><b DATA=\"2\"/></a></LMXMLsclib>");
			XmlElement a = (XmlElement)store.GetDocument().DocumentElement.FirstChild;

			// The copy keeps the attributes and children under the new name; an empty name keeps
			// the name a, and a null element gives 986.
			XmlElement copy = store.CopyXML(a, "c");
			Assert.Equal("<c DATA=\"1\"><b DATA=\"2\" /></c>", copy.OuterXml);
			Assert.Equal("a", store.CopyXML(a, "").Name);
			Assert.Equal(986, ErrOf(() => store.CopyXML(null, "c")));
		}

		[Fact]
		public void GetFullTextJoinsSubtree()
		{
			Store store = new Store();
			store.LoadXML("<LMXMLsclib><a DATA=\"one+\"><b DATA=\"two\"><c DATA=\"%21\"/></b><d/></a></LMXMLsclib>");

			// Decoded DATA of the element and each descendant is joined in document order: one+
			// gives "one ", then two, then %21 gives !, making one two!; d has no DATA and adds
			// nothing.
			Assert.Equal("one two!", store.GetFullText(null, "a"));
			// With a parent element the path is relative to it, so a/b under the root yields only
			// b and c.
			Assert.Equal("two!", store.GetFullText(store.GetDocument().DocumentElement, "a/b"));
			Assert.Equal(965, ErrOf(() => store.GetFullText(null, "missing")));
		}

		[Fact]
		public void KeysAsListsOfNames()
		{
			Store store = new Store();
			// Names are joined with slashes up to the first empty one, so c after the empty string
			// is dropped and an empty first name gives an empty path.
			Assert.Equal("a/b", store.makeXLT("a", "b", "", "c"));
			Assert.Equal("", store.makeXLT("", "b"));

			// The value comes first, then an optional parent, then the path as separate names.
			store.PutXMLkey("v", null, "a", "b");
			store.PutXMLkey(new Point { X = 5 }, null, "a", "p");
			XmlElement a = store.GetXMLkeyAsXMLnode(null, "a");
			Assert.Equal("v", store.GetXMLkey(null, "a", "b"));
			Assert.Equal("v", store.GetXMLkey(a, "b"));
			// A type placed before the names returns the deserialized object, as with GetKey.
			Assert.Equal(5, ((Point)store.GetXMLkey(a, typeof(Point), "p")).X);
			Assert.True(store.KeyExistsXML(null, "a", "b"));
			Assert.False(store.KeyExistsXML(a, "c"));
			Assert.Same(a.FirstChild, store.GetKeyAsXMLNode("a", "b"));

			// A missing key gives 558 from GetKeyAsXMLNode but 965 from GetXMLkeyAsXMLnode.
			Assert.Equal(558, ErrOf(() => store.GetKeyAsXMLNode("a", "c")));
			Assert.Equal(965, ErrOf(() => store.GetXMLkeyAsXMLnode(a, "c")));
		}

		[Fact]
		public void URLEncodeAndDecode()
		{
			Store store = new Store();
			// Digits, letters, @, +, _ and - pass through unchanged, while space, period and
			// newline become uppercase escapes; spaces here give %20, not the + seen in stored
			// values.
			Assert.Equal("09@AZaz+_-%20%2E%0A", store.URLEncode("09@AZaz+_- .\n"));
			// Decoding turns + into a space and each escape into its character.
			Assert.Equal("a b.!", store.URLDecode("a+b%2E%21"));
		}
	}
}
