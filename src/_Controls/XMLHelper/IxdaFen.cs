/*
 * Keeps one in-memory XML document as a tree of keys, addressed by slash-separated paths, with
 * each key's value stored in its DATA attribute. Values are URL-encoded on the way in and decoded
 * on the way out, and non-string objects pass through XmlSerializer first. The document is
 * replaced by the constructor, the useFile setter and LoadXML, and it is written out by
 * SaveToFile. PutKey and DelKey set changedAndNotSaved, and loading or saving clears it. Failures
 * are raised as Err with a numeric code, and the same code can come from several methods.
 */
using System;
using System.Xml;
using System.IO;
using System.Web;

namespace IxdaFen
{

	/// <summary>
	/// Exception that carries a numeric code and a short source tag alongside the message. Callers
	/// can tell failures apart by Number, for example 965 for a missing key.
	/// </summary>
	public class Err:Exception
	{
		public int Number;
		public string source;
		
		
		public Err(int code, string src, string msg):base(msg)
		{
			Number = code;
			source = src;
		}
	}

	public class IxdaFen
	{
		public XMLDSOControl DSO;
		private string m_useFile;
		////////////////////////////////
		private bool changedAndNotSaved;
		////////////////////////////////
		public IxdaFen()
		{
			// DSO must exist before useFile is assigned, because the setter loads into
			// DSO.XMLDocument. An empty name loads nothing, so the default root is built on the
			// next line.
			DSO = new XMLDSOControl();
			useFile = "";
			DSO.XMLDocument.LoadXml("<LMXMLsclib CR=\"The XML structure of this file is a subject of copyright of Veldaren software inc.All rights reserved 2000-2001.\" VR=\"2\"></LMXMLsclib>");
		}

		public class XMLDSOControl
		{
			/// <summary>
			/// With XmlResolver set to null, Load and LoadXml do not fetch external resources such
			/// as DTDs or entities referenced by the input.
			/// </summary>
			public XmlDocument XMLDocument;
			public XMLDSOControl() 
			{
				XMLDocument = new XmlDocument();
				XMLDocument.XmlResolver = null;
			}
			
		}

		public string useFile 
		{
			get {return(m_useFile);}
			set 
			{
				// Assigning a non-empty name loads that file right away and replaces the current
				// document. Assigning "" only clears the name and keeps the document.
				m_useFile = value;
				if(m_useFile!="")
				{
					DSO.XMLDocument.Load(m_useFile);
					changedAndNotSaved=false;
				}
			}
		}

		/// <summary>
		/// Check if key exists
		/// </summary>
		/// <param name="patternString"></param>
		/// <param name="relativeKey"></param>
		/// <returns>bool</returns>

		public bool KeyExists(string patternString, XmlElement relativeKey)
		{
			XmlElement baseKey;
			// if the correct key is point
			if(null!= relativeKey)
				baseKey = relativeKey;
			else
				baseKey = DSO.XMLDocument.DocumentElement;

			// if there are errors occurs
			try
			{
				// return true if found
				if (null != baseKey.SelectSingleNode(patternString))
					return true;
				else 
					return false;
			}
			catch (Exception)
			{
				// An invalid path expression makes SelectSingleNode throw, and that is reported as
				// "not found" rather than passed on.
				return false;
			}
		}
		public bool KeyExists(string patternString)
		{
			XmlElement baseKey;
			// if the correct key is point
			baseKey = DSO.XMLDocument.DocumentElement;

			// if there are errors occurs
			try
			{
				// return true if found
				if (null != baseKey.SelectSingleNode(patternString))
					return true;
				else 
					return false;
			}
			catch (Exception )
			{
				return false;
			}
		}

		/// <summary>
		/// Put key with specified value
		/// </summary>
		/// <param name="patternString"></param>
		/// <param name="relativeKey"></param>
		/// <param name="ObjValue">Will be interpreted into string and placed in the key as DATA is Obj is not string</param>
		public void PutKey(string patternString, XmlElement relativeKey, object ObjValue)
		{
			// The null check comes first because the type test below calls ObjValue.GetType().
			if(null == ObjValue) throw new Err(988, "Put key", "Object is not supplied!");
			
			string strValue = "";
			// Strings are stored as they are. Any other type is turned into its XML text by
			// XmlSerializer, and types it cannot handle raise Err 892.
			if (!ObjValue.GetType().IsInstanceOfType(strValue))
			{
				System.Xml.Serialization.XmlSerializer Serializer;
				try
				{
					Serializer = new System.Xml.Serialization.XmlSerializer(ObjValue.GetType());
				}
				catch (InvalidOperationException exc)
				{
					Err e = new Err(892, "PutKey", exc.Message);
					throw e;
				}

				StringWriter wr = new StringWriter();
				Serializer.Serialize(wr, ObjValue);
				strValue = wr.ToString();
			}
			else
				strValue = (string)ObjValue;

			// With an empty path and no relative key there is no element to write to. An empty
			// path with a relative key writes DATA on that key itself.
			if(patternString=="" && relativeKey==null) 
			{
				Err e = new Err(965, "", "Key is not specified.");
				throw e;
			}

			XmlElement baseKey;
			if(null!= relativeKey)
				baseKey = relativeKey;
			else
				baseKey = DSO.XMLDocument.DocumentElement;

			//make a path
			if (patternString.Length>0 && !KeyExists(patternString, baseKey))
			{
				// Each path step that does not exist yet is created, so "cfg/user" on an empty
				// root adds cfg and then user under it. Steps are plain element names, so a step
				// holding a predicate or axis would be created as an element named after that
				// text.
				string [] levels = patternString.Split('/');
				XmlElement tkey = baseKey;
				for (int i=0; i<levels.Length; i++)
				{
					if (tkey.SelectSingleNode(levels[i]) == null)
						tkey.AppendChild( DSO.XMLDocument.CreateElement(levels[i]) );
					tkey = (XmlElement)tkey.SelectSingleNode( levels[i] );
				}
			}

			XmlElement MyKey;
			// If several elements match, SelectSingleNode takes the first in document order, and
			// that one receives the value.
			if(patternString.Length>0) MyKey = (XmlElement)baseKey.SelectSingleNode(patternString);
			else MyKey = baseKey;
			// The encoded value replaces any earlier DATA on this element. A string stored as ""
			// encodes to "", and GetKey then reports it as missing.
			MyKey.SetAttribute("DATA", HttpUtility.UrlEncode(strValue));
			changedAndNotSaved = true;
		}

		public string GetKey(string patternString, XmlElement relativeKey)
		{
			XmlElement baseKey;
			if(null!= relativeKey)
				baseKey = relativeKey;
			else
				baseKey = DSO.XMLDocument.DocumentElement;
			XmlElement MyKey;
			if(patternString.Length>0) MyKey = (XmlElement)baseKey.SelectSingleNode(patternString);
			else MyKey = baseKey;
			// Code 965 means the path matched nothing. Code 559 below means the element exists but
			// has no DATA or an empty one.
			if (MyKey == null)
			{
				Err e = new Err(965, "", "Key doesn't exists"+patternString);
				throw e;
			}
			string r = MyKey.GetAttribute("DATA");
			if(r=="")
			{
				Err e = new Err(559, "key", "Key doesn't exists "+GetPattern(MyKey));
				throw e;
			}
			return(HttpUtility.UrlDecode(r));
		}

		public object GetKey(string patternString, XmlElement relativeKey, Type ObjType)
		{
			XmlElement baseKey;
			if(null!= relativeKey)
				baseKey = relativeKey;
			else
				baseKey = DSO.XMLDocument.DocumentElement;
			XmlElement MyKey;
			if(patternString.Length>0) MyKey = (XmlElement)baseKey.SelectSingleNode(patternString);
			else MyKey = baseKey;
			if (MyKey == null)
			{
				Err e = new Err(965, "", "Key doesn't exists"+patternString);
				throw e;
			}

			string r = MyKey.GetAttribute("DATA");
			if(r=="")
			{
				Err e = new Err(559, "key", "Key doesn't exists "+GetPattern(MyKey));
				throw e;
			}

			try
			{
				// DATA is URL-decoded first and then read back as XML for ObjType. It must have
				// been written by PutKey with an object of a compatible type.
				StringReader sr = new StringReader(HttpUtility.UrlDecode(r));

				System.Xml.Serialization.XmlSerializer Serializer = new System.Xml.Serialization.XmlSerializer(ObjType);
				
				return Serializer.Deserialize(sr);
			}
			catch (Exception)
			{
				Err e; 
				e = new Err(987, "Deserialzer", "Object can't be deserialized as of this type!");
				throw e;
			}
		}

		public string GetKey(string patternString)
		{
			XmlElement baseKey;
			baseKey = DSO.XMLDocument.DocumentElement;

			XmlElement MyKey;
			if(patternString.Length>0) MyKey = (XmlElement)baseKey.SelectSingleNode(patternString);
			else MyKey = baseKey;
			if (MyKey == null)
			{
				Err e = new Err(965, "", "Key doesn't exists"+patternString);
				throw e;
			}
			string r = MyKey.GetAttribute("DATA");
			if(r=="")
			{
				Err e = new Err(559, "key", "Key doesn't exists "+GetPattern(MyKey));
				throw e;
			}
			return(HttpUtility.UrlDecode(r));
		}

		public object GetKey(string patternString, Type ObjType)
		{
			XmlElement baseKey;
			baseKey = DSO.XMLDocument.DocumentElement;

			XmlElement MyKey;
			if(patternString.Length>0) MyKey = (XmlElement)baseKey.SelectSingleNode(patternString);
			else MyKey = baseKey;
			if (MyKey == null)
			{
				Err e = new Err(965, "", "Key doesn't exists"+patternString);
				throw e;
			}

			string r = MyKey.GetAttribute("DATA");
			if(r=="")
			{
				Err e = new Err(559, "key", "Key doesn't exists "+GetPattern(MyKey));
				throw e;
			}

			try
			{
				StringReader sr = new StringReader(HttpUtility.UrlDecode(r));

				System.Xml.Serialization.XmlSerializer Serializer = new System.Xml.Serialization.XmlSerializer(ObjType);
				
				return Serializer.Deserialize(sr);
			}
			catch (Exception)
			{
				Err e; 
				e = new Err(987, "Deserialzer", "Object can't be deserialized as of this type!");
				throw e;
			}
		}

		/// <summary>
		/// Builds a plain path from the document element down to Key. For b inside a inside the
		/// root, it returns "root/a/b", with the root name included.
		/// </summary>
		public string GetPattern(XmlElement Key)
		{
			if (Key == null)
				throw new Err(988, "Getting pattern", "Key is not specified!");

			// get the name of the element
			string keyPath = Key.Name;
			// walk up to the document element, prepending parent names
			XmlElement baseKey = Key.OwnerDocument.DocumentElement;
			while (Key != baseKey)
			{
				Key = (XmlElement)Key.ParentNode;
				// Stops once the walk leaves the element tree, for example when Key is not
				// attached to the document.
				if (Key == null)
					break;

				if (Key.NodeType == XmlNodeType.Element)
					keyPath = Key.Name + "/" + keyPath;
			}

			return keyPath;
		}
		/// <summary>
		/// Like GetPattern, but every step carries a 1-based position among its same-named
		/// siblings. For the second item under cfg under the root, it returns
		/// "root[1]/cfg[1]/item[2]".
		/// </summary>
		public string GetUnPattern(XmlElement Key)
		{
			if (Key == null)
				throw new Err(988, "Getting pattern", "Key is not specified!");

			// get the name of the element
			string keyPath = Key.Name;
			XmlNodeList nodes;
			int ind=1;
			if(Key.ParentNode!=null)
			{
				// The position is found by listing the same-named children of the parent and
				// counting until this exact node is reached.
				nodes = Key.ParentNode.SelectNodes(Key.Name);
				if(nodes.Count==1)
				{
					keyPath = Key.Name+"[1]";
				}
				else
				{
					foreach(XmlNode n in nodes)
					{
						if(Key == n)
						{
							keyPath = Key.Name+"["+ind+"]";
							break;
						}
						ind++;
					}
				}
			}
			// walk up to the document element, prepending indexed parent names
			XmlElement baseKey = Key.OwnerDocument.DocumentElement;
			while (Key != baseKey)
			{
				Key = (XmlElement)Key.ParentNode;
				if (Key == null)
					break;

				if (Key.NodeType == XmlNodeType.Element)
				{
					// The root element's parent is the document node, so the root still gets
					// "[1]". Only a parentless element is written without an index.
					if(Key.ParentNode!=null)
					{
						nodes = Key.ParentNode.SelectNodes(Key.Name);
						if(nodes.Count==1)
						{
							keyPath = Key.Name+"[1]/"+keyPath;
						}
						else
						{
							ind=1;
							foreach(XmlNode n in nodes)
							{
								if(Key == n)
								{
									keyPath = Key.Name+"["+ind+"]/"+keyPath;
									break;
								}
								ind++;
							}
						}
					}
					else
						keyPath = Key.Name + "/" + keyPath;
				}
			}

			return keyPath;
		}

		public XmlElement GetNodeByPattern(string pattern)
		{
			try 
			{ 
				// The pattern is evaluated from the document node, not from the root element, so
				// paths normally start with the root name or "/".
				return ((XmlElement)this.DSO.XMLDocument.SelectSingleNode(pattern)); 
			}
			catch (Exception )
			{
				// Both an invalid expression and a match that is not an element (the cast fails)
				// end up here as Err 989.
				throw new Err(989, "GetNodeByPattern", "Invalid argument!");
			}
		}

		public bool LoadXML(string source, bool file)
		{
			if(file)
			{
				try
				{
					DSO.XMLDocument.Load(source);
				}
				catch(XmlException exc)
				{
					// After a failed load the document is reset to an empty root element before
					// the error is raised, so later calls still find a DocumentElement.
					DSO.XMLDocument.LoadXml("<LMXMLsclib CR=\"The ML structure of this file is a subject of copyright of Veldaren software inc.All rights reserved 2000-2001\"></LMXMLsclib>");
					Err e = new Err(560, "file", source + " " + exc.Message);
					throw e;
				}
				// Assigning through the property reads source again and clears changedAndNotSaved.
				useFile=source;
				return(true);
			}
			try
			{
				DSO.XMLDocument.LoadXml(source);
			}
			catch(XmlException exc)
			{
				DSO.XMLDocument.LoadXml("<LMXMLsclib CR=\"The XML structure of this file is a subject of copyright of Veldaren software inc.All rights reserved 2000-2001\"></LMXMLsclib>");
				Err e = new Err(561, "file", exc.Message);
				throw e;
			}
			return(true);
		}

		public bool LoadXML(string source)
		{
			try
			{
				DSO.XMLDocument.LoadXml(source);
			}
			catch(XmlException exc)
			{
				DSO.XMLDocument.LoadXml("<LMXMLsclib CR=\"The XML structure of this file is a subject of copyright of Veldaren software inc.All rights reserved 2000-2001\"></LMXMLsclib>");
				Err e = new Err(561, "file", exc.Message);
				throw e;
			}
			return(true);
		}

		/// <summary>
		/// Builds a copy inside this document, so it can be appended here even when source belongs
		/// to another document. The caller still has to insert the result.
		/// </summary>
		public XmlElement CopyXML(XmlElement source, string newName)
		{
			if(source == null)
				throw new Err(986, "CopyXML", "Source element is not supplied!");

			// An empty newName keeps the source name. The recursive calls pass "", so descendants
			// always keep their own names.
			if(newName.Length<1)
				newName = source.Name;

			XmlElement copy = DSO.XMLDocument.CreateElement(newName);
			foreach(XmlNode node in source.Attributes)
			{
				copy.SetAttribute(node.Name,node.Value);
			}
			foreach(XmlNode node in source.ChildNodes)
			{
				// Only element children are copied. Text, comments and other node types are
				// dropped.
				if(node.NodeType == XmlNodeType.Element)
					copy.AppendChild(CopyXML((XmlElement)node, ""));
			}
			return(copy);
		}

		public string GetFullText(XmlElement RelNode, string patternString)
		{
			XmlElement Elem = RelNode;
			if(Elem==null) Elem = DSO.XMLDocument.DocumentElement;
			if(patternString.Length>0) Elem = (XmlElement)Elem.SelectSingleNode(patternString);
			if (Elem == null)
			{
				Err e = new Err(965, "", "Key doesn't exists "+patternString);
				throw e;
			}
			return(GetTextFromNode(Elem));
		}
		/// <summary>
		/// Joins the decoded DATA of this element and then of each descendant, depth first in
		/// document order.
		/// </summary>
		private string GetTextFromNode(XmlElement element)
		{
			string r;
			string res="";
			r = element.GetAttribute("DATA");

			if(r!="")
				res += HttpUtility.UrlDecode(r);

			for(XmlNode child = element.FirstChild;child!=null;child=child.NextSibling)
			{
				res += GetTextFromNode((XmlElement)child);
			}
			return(res);
		}
		// Delete specific node
		public void DelKey(string patternString, XmlElement RelNode) 
		{
			XmlElement Elem = RelNode;
			if(Elem==null) Elem = DSO.XMLDocument.DocumentElement;
			if(patternString.Length>0) Elem = (XmlElement)Elem.SelectSingleNode(patternString);
            if (Elem == null)
			{
				Err e = new Err(965, "", "Key doesn't exists "+patternString);
				throw e;
			}

			// The document element cannot be removed, so an empty path with no relative node, or
			// one that resolves to the root, raises 578.
			if(Elem == DSO.XMLDocument.DocumentElement)
			{
				//problem
				Err e = new Err(578, "node", "Can't delete root element..");
				throw e;
			}
			// RemoveChild returns the removed node, so getting back anything else is treated as a
			// failure.
			if (Elem.ParentNode.RemoveChild(Elem) != Elem)
			{
				Err e = new Err(578, "node", "Can't delete node...");
				throw e;
			}
			changedAndNotSaved = true;
		}
		public void DelKey(string patternString) 
		{
			XmlElement Elem = DSO.XMLDocument.DocumentElement;
			if(patternString.Length>0) Elem = (XmlElement)Elem.SelectSingleNode(patternString);
			if (Elem == null)
			{
				Err e = new Err(965, "", "Key doesn't exists "+patternString);
				throw e;
			}
			if(Elem == DSO.XMLDocument.DocumentElement)
			{
				//problem
				Err e = new Err(578, "node", "Can't delete root element..");
				throw e;
			}
			if (Elem.ParentNode.RemoveChild(Elem) != Elem)
			{
				Err e = new Err(578, "node", "Can't delete node...");
				throw e;
			}
			changedAndNotSaved = true;
		}

		// Save Document to the file and Set new current file name
		public void SaveToFile(string fn) 
		{
			// An empty name falls back to the current file. The field is written directly so the
			// saved document is not loaded again through the setter.
			if(fn.Length==0) fn = useFile;
			if(fn.Length==0)
			{
				Err e = new Err(567, "", "No file name specified");
				throw e;
			}
			DSO.XMLDocument.Save(fn);
			changedAndNotSaved = false;
			m_useFile = fn;
		}

		// Save Document to the current file
		public void SaveToFile() 
		{
			string fn = useFile;
			if(fn.Length==0) 
			{
				Err e = new Err(567, "", "No file name specified");
				throw e;
			}
			DSO.XMLDocument.Save(fn);
			changedAndNotSaved = false;
		}

		public XmlDocument GetDocument()
		{
			return(DSO.XMLDocument);
		}
		public string URLEncode(string StringToEncode)
		{
			string UrlEncodeString = "";
			for(int i = 0; i < StringToEncode.Length; i++)
			{
				// Each char is cast to a byte, so only its low 8 bits are used.
				byte Byte = (byte)StringToEncode[i];
				
				// Digits, '@', capital and small letters, '+', '_' and '-' are copied as they are.
				// Everything else becomes %XX, so "a b" gives "a%20b".
				if ( (Byte >= 0x30 && Byte <= 0x39) || // 0-9
					(Byte >= 0x40 && Byte <= 0x5A) || // @, A-Z
					(Byte >= 0x61 && Byte <= 0x7A) || // a-z
					Byte == 0x2B || //  +
					Byte == 0x5F || //  _
					Byte == 0x2D    //  -
					)
				{
					UrlEncodeString += StringToEncode[i];
				}
				else
				{
					string hex = string.Format("{0:X}", Byte);
					// "{0:X}" writes no leading zero, so a newline (0x0A) would give "A" and is
					// padded to "0A".
					if(hex.Length==1) hex = "0"+hex;
					UrlEncodeString = UrlEncodeString + "%" + hex;
				}
			}

			return UrlEncodeString;
		}

		public string URLDecode(string StringToDecode)
		{
			string UrlDecodeString="";

			for(int i = 0; i < StringToDecode.Length; i++)
			{
				switch(StringToDecode.Substring(i, 1))
				{
					case "%":
						
						// Reads the two hex digits after '%' as one byte, so "%41" gives 'A'. The
						// i += 2 plus the loop step moves past all three characters.
						UrlDecodeString += (char)System.Convert.ToByte(StringToDecode.Substring(i+1, 2),16);
						i += 2;
						break;
                    // A '+' decodes to a space.
                    case "+":
						UrlDecodeString += " ";
						break;
					default:
						UrlDecodeString +=  StringToDecode.Substring(i, 1);
						break;
				}
			}

			return UrlDecodeString;
		}
		
		/// <summary>
		/// An empty key list counts as found. Unlike KeyExists, an invalid path expression is not
		/// caught here.
		/// </summary>
		public bool KeyExistsXML(XmlElement relkey, params string[] keys)
		{
			if(relkey==null) relkey = DSO.XMLDocument.DocumentElement;
			
			string xlt = makeXLT(keys); 
			if(xlt=="") return true;
			if(relkey.SelectSingleNode(xlt) == null)
				return false;

			return(true);
		}

		public XmlNode GetKeyAsXMLNode(params string[] keys)
		{
			string xlt = makeXLT(keys); 
			XmlNode MyKey = DSO.XMLDocument.DocumentElement.SelectSingleNode(xlt);
			if (MyKey == null)
			{
				Err e = new Err(558, "key", " key not found");
				throw e;
			}
			return(MyKey);
		}

			public XmlElement GetXMLkeyAsXMLnode(XmlElement relkey, params string[] keys)
		{
			if(relkey==null) relkey = DSO.XMLDocument.DocumentElement;
			string xlt = makeXLT(keys);
			XmlElement MyKey = relkey;
			// With no keys, the relative key itself is returned.
			if(xlt!="") MyKey = (XmlElement)relkey.SelectSingleNode(xlt);
			if (MyKey == null)
			{
				Err e = new Err(965, "", "Key doesn't exists "+GetPattern(relkey)+"/"+xlt );
				throw e;
			}
			return(MyKey);
		}
		public void PutXMLkey(object val, XmlElement relkey, params string[] keys)
		{
			string xlt = makeXLT(keys); 
			PutKey(xlt, relkey, val);
		}

		public string GetXMLkey(XmlElement relkey, params string[] keys)
		{
			string xlt = makeXLT(keys);
			return (GetKey(xlt, relkey));
		}

			public object GetXMLkey(XmlElement relkey, Type ObjType, params string[] keys)
		{
			string xlt = makeXLT(keys);
			return (GetKey(xlt, relkey, ObjType));
		}
		/// <summary>
		/// Joins keys with '/' and stops at the first empty one, so ("a","b","","c") gives "a/b".
		/// An empty first key gives "".
		/// </summary>
		public string makeXLT(params string[] keys)
		{
			if(keys.Length==0) return "";
			if(keys[0].Length==0) return "";
			string _key = keys[0];
			for(int i=1;i<keys.Length;i++)
			{
				if(keys[i]=="") break;
				_key = _key + "/" + keys[i];
			}
			return _key;
		}


	}
}
