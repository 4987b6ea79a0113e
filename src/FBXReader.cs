/*
 * Reads a text FBX file into a tree of Element nodes. The constructor feeds characters through
 * TokensInStream, which splits on whitespace and commas, skips ';' comments to the end of the line
 * and turns quoted text into literal tokens. Element.Parse then consumes that one shared
 * enumerator recursively, adding one top-level child to Root per identifier until the tokens run
 * out. Callers then navigate with the indexer, GetChildAtPath or GetElementAtPath, all matching
 * names ignoring case, and read typed values with the GetValue helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Sce.PlayStation.Core;

namespace PSSCommon
{
	public class FBXReader
	{
		public string Filename;

		// Root element, which is all the children of the document
		public Element Root;
			
		public class Element
		{
			public string Name;
			public string[] Values = new string[0];
			public List<Element> Children = new List<Element>();
			public bool IsArray = false;

			/// <summary>
			/// Expects tokens.Current to be this element's identifier. Returns with the enumerator
			/// on the token that ended it, either the next identifier or a parent's closing brace,
			/// so the caller carries on from there. end_of_data means the stream ran out inside
			/// this element or its children, which tells every caller up the recursion to stop.
			/// </summary>
			public static Element Parse(IEnumerator<FBXToken> tokens, out bool end_of_data)
			{
				Element ret = new Element();
				end_of_data = false;

				// First token must be the element identifier ending in :
				if (!tokens.Current.Text.EndsWith(":") || tokens.Current.IsStringLiteral)
					throw new Exception("Found " + tokens.Current + " where an element identifier was expected in FBX file!");

				ret.Name = tokens.Current.Text.Substring(0, tokens.Current.Text.Length - 1);
				
				// Now parse all the values, up to when we reach a child { or end of parent }
				List<string> values = new List<string>();
				while (true)
				{
					if (!tokens.MoveNext())
					{
						end_of_data = true;
						break;
					}
					
					// An unquoted token ending in ':' starts a sibling, and it is left as Current
					// for the caller's next Parse.
					if (tokens.Current.Text.EndsWith(":") && !tokens.Current.IsStringLiteral)
					{
						// new element
						break;
					}
					else if (tokens.Current.Text == "{" && !tokens.Current.IsStringLiteral)
					{
						// Start of children
						if (!tokens.MoveNext())
						{
							end_of_data = true;
							break;
						}

						// read all children
						while (true)
						{
							// Each child Parse returns on the next sibling's identifier or on this
							// block's closing brace. When it stops on the brace, this check ends
							// the block, and the outer loop's MoveNext steps past the brace.
							if (tokens.Current.Text == "}" && !tokens.Current.IsStringLiteral)
							{
								// end of children, stop reading
								break;
							}

							bool childeod;
							ret.Children.Add(Parse(tokens, out childeod));
							if (childeod)
							{
								end_of_data = true;
								break;
							}
						}
					}
					else if (tokens.Current.Text == "}" && !tokens.Current.IsStringLiteral)
					{
						// End of parent
						break;
					}
					else
					{
						// Quoted values are stored without their quotes or literal flag. Values
						// that follow a braced block are collected too.
						values.Add(tokens.Current.Text);
					}
				}
				ret.Values = values.ToArray();
				// check for * prefix on a single value, and expect a single child
				// that will be the array marker
				if (ret.Values.Length == 1 && ret.Values[0].Length > 0 && ret.Values[0][0] == '*')
				{
					// this is array
					// expect a single child with no values, which will have the count as a value
					Element sublist = ret["a"];
					// A single value starting with '*' requires a child named 'a', matched
					// ignoring case, or the parse throws. That child's values replace the '*'
					// value and the child is removed, so 'Vertices: *3 { a: 1,2,3 }' ends with
					// three values and IsArray set.
					if (sublist == null)
						throw new Exception("Array with no child found!");

					ret.IsArray = true;
					ret.Values = sublist.Values;
					ret.Children.Remove(sublist);
				}

				return ret;
			}
			
			public void DebugDump()
			{
				DebugDump(0);
			}
			public void DebugDump(int indent)
			{
				if (Values.Length == 0)
				{
					Console.WriteLine((DebugIndent(indent) + Name));
				}
				else if (Values.Length == 1)
				{
					Console.WriteLine((DebugIndent(indent) + Name 
						+ " = " + Values[0]));
				}
				else
				{
					Console.WriteLine((DebugIndent(indent) + Name));
					foreach (string v in Values)
					{
						Console.WriteLine((DebugIndent(indent) + " = " + v));
					}
				}
				if (Children.Count > 0)
				{
					Console.WriteLine((DebugIndent(indent) + "{"));
					foreach (Element c in Children)
					{
						c.DebugDump(indent + 2);
					}
					Console.WriteLine((DebugIndent(indent) + "}"));
				}
			}

			private string DebugIndent(int indent)
			{
				string r = "";
				for (int i = 0; i < indent; ++i)
				{
					r += " ";
				}
				return r;
			}

			/// <summary>
			/// Returns the first child whose name matches ignoring case, or null if none does.
			/// </summary>
			public Element FindFirstChild(string name)
			{
				name = name.ToLower();
				foreach (Element c in Children)
				{
					if (c.Name.ToLower() == name)
						return c;
				}
				return null;
			}

			public IEnumerable<Element> ChildrenWithName(string name)
			{
				name = name.ToLower();
				foreach (Element c in Children)
				{
					if (c.Name.ToLower() == name)
						yield return c;
				}
			}

			// Simplified find a 1st child element
			public Element this[string name]
			{
				get
				{
					return FindFirstChild(name);
				}
			}

			// Just like querying an element path, but expects a string in the format "A/B/C"
			public Element GetChildAtPath(string path)
			{
				// Walks the path one segment at a time through the indexer, so 'Objects/Model'
				// gives the first Model under Objects. Any missing segment returns null.
				string[] parts = path.Split(new char[] { '/' });
				Element cur = this;

				foreach (string part in parts)
				{
					cur = cur[part];
					if (cur == null)
						return null;
				}
				return cur;
			}

			// Find a child property equivalent of name, either in the child directly or a template
			// In v7.5 the Properties70 format changed!
			public Element FindChildProperty(string name, Element template, int property_version)
			{
				// Searches 'Property' children when property_version is below 70 and 'P' children
				// otherwise. Only entries with at least four values count, matched on their first
				// value ignoring case. On a miss, the template is searched once with no further
				// template.
				name = name.ToLower();

				string propname = property_version < 70 ? "Property" : "P";

				foreach (Element p in ChildrenWithName(propname))
				{
					if (p.Values.Length > 3)
					{
						if (p.Values[0].ToLower() == name)
						{
							return p;
						}
					}
				}

				if (template != null)
				{
					// Search down the template
					return template.FindChildProperty(name, null, property_version);
				}
				else
				{
					// only to look directly
					return null;
				}
			}

			// Utility routines for getting values out
			public int GetValueAsInt(int index)
			{
				// Uses the current culture, unlike GetValueAsFloat, and an index past the end
				// throws.
				return int.Parse(Values[index]);
			}
			public float GetValueAsFloat(int index)
			{
				// Invariant culture keeps '.' as the decimal point whatever the device locale is.
				return float.Parse(Values[index], System.Globalization.CultureInfo.InvariantCulture);
			}
			public Vector2 GetValuesAsVector2(int index)
			{
				return new Sce.PlayStation.Core.Vector2(GetValueAsFloat(index),
					GetValueAsFloat(index+1));
			}
			public Vector3 GetValuesAsVector3(int index)
			{
				return new Sce.PlayStation.Core.Vector3(GetValueAsFloat(index),
					GetValueAsFloat(index+1), GetValueAsFloat(index+2));
			}
			public Vector4 GetValuesAsVector4(int index)
			{
				return new Sce.PlayStation.Core.Vector4(GetValueAsFloat(index),
					GetValueAsFloat(index+1), GetValueAsFloat(index+2), GetValueAsFloat(index+3));
			}
		}
		
		/// <summary>
		/// The literal flag stops quoted text, such as a name ending in ':' or a '{', from being
		/// read as syntax.
		/// </summary>
		public struct FBXToken
		{
			public string Text;
			public bool IsStringLiteral;
			public FBXToken(string text, bool is_literal)
			{
				Text = text;
				IsStringLiteral = is_literal;
			}
		}

		public FBXReader(string filename)
		{
			Filename = filename;

			Root = new Element();
			Root.Name = "Root";
			
			using (StreamReader reader = new StreamReader(filename))
			{
				var tokenenumerable =  TokensInStream(reader);
				var tokens = tokenenumerable.GetEnumerator();
				// Populate from root
				if (tokens.MoveNext())
				{			
					while (true)
					{					
						bool eod = false;
						Root.Children.Add(Element.Parse(tokens, out eod));
						if (eod)
							break;
					}					
				}
			}
		}

		private bool IsSeparator(char c)
		{
			return c == ' ' || c == '\t' || c == '\r' || c == '\n' || c == ',';
		}

		/// <summary>
		/// Yields tokens lazily, one character at a time. A token ends at a separator, at a ';'
		/// (the rest of that line is then skipped) or at an opening quote. Inside quotes every
		/// character is kept until the next quote, with no escapes. Braces are not separators, so a
		/// brace must be spaced apart from other text to form its own token.
		/// </summary>
		private IEnumerable<FBXToken> TokensInStream(StreamReader reader)
		{
			string currentToken = "";
			bool ignoreToEndOfLine = false;
			bool stringLiteralMode = false;
			while (true)
			{
				if (reader.EndOfStream)
				{
					if (currentToken.Length > 0)
						yield return new FBXToken(currentToken, false);
					break;
				}
				char c = (char)reader.Read();
					
				// comments
				if (ignoreToEndOfLine)
				{
					if (c == '\n' || c == '\r')
						ignoreToEndOfLine = false;

					continue;
				}

				if (stringLiteralMode)
				{
					if (c == '"')
					{
						yield return new FBXToken(currentToken, true);
						currentToken = "";
						stringLiteralMode = false;
					}
					else
					{
						currentToken += c;
					}
					continue;
				}	
					
				if (IsSeparator(c))
				{
					if (currentToken.Length > 0)
						yield return new FBXToken(currentToken, false);
					currentToken = "";
				}
				else if (c == ';')
				{
					if (currentToken.Length > 0)
						yield return new FBXToken(currentToken, false);
					currentToken = "";
					ignoreToEndOfLine = true;
				}
				else if (c == '"')
				{
					if (currentToken.Length > 0)
						yield return new FBXToken(currentToken, false);
					currentToken = "";
					stringLiteralMode = true;
				}
				else
				{
					currentToken += c;
				}
			}
		}

		public Element GetElementAtPath(string path)
		{
			return Root.GetChildAtPath(path);
		}
	}
}
