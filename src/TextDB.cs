using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PSSCommon
{
	// String database class to allow storage and manipulation of all strings used in a game.  Supports multiple languages using the same
	//	string ids
	public class TextDB
	{
		// main language string database
		private Dictionary<string,string>	database = new Dictionary<string, string>();

		public TextDB()
		{
		}
		
		// Load all the text from the csv into this database
		public static TextDB LoadFromCSV( string filename )
		{
			// Keys are "language/id", with the language taken verbatim from the #Header columns. A
			// later line with the same id overwrites the earlier one, and a string line before any
			// #Header throws.
			TextDB					outDB = new TextDB();
			
			// open up the file and start reading
			// load into memory as utf
			StreamReader			file = new StreamReader( filename, Encoding.UTF8 );

			// header line should be #Header,English,French,Italian,German,Spanish
			List<string>			languagesInFile = new List<string>();
			
			using ( file )
			while ( !file.EndOfStream )
			{
				// Read line
				string				line = file.ReadLine();
				
				// parse line into bits
				List<string>		splitLine = new List<string>();
				StringBuilder		word = new StringBuilder();
				bool				inQuote = false;
				bool				esc = false;
				int					numQuotes = 0;
				
				// A backslash escapes the next char inside or outside quotes: \n gives a newline,
				// and anything else gives itself. Inside quotes a run of quote marks yields one
				// quote per pair, and an odd count closes the quotes, so "a""b",c gives a"b and c.
				for ( int i=0; i<line.Length; i++ )
				{
					char			currentChar = line[i];
					
					// Handle current char escaped
					if ( esc )
					{
						switch ( currentChar )
						{
							case 'n':
								word.Append( '\n' );
								break;
							default:
								word.Append( currentChar );
								break;
						}
						esc = false;
					}
					else if ( inQuote )
					{
						// Handling chars inside a quote
						
						// Count quotes seen so far - will be determined once end of quote/no quote/new quote founcd
						if ( currentChar == '\"' )
						{
							numQuotes++;
						}
						else if ( currentChar == '\\' )
						{
							// Next char will be escaped
							esc = true;
						}
						else
						{
							// Not a quote so dump out quotes into word
							if ( numQuotes > 0 )
							{
								while ( numQuotes >= 2 )
								{
									word.Append( '"' );
									numQuotes -= 2;
								}
								
								// If odd number of quotes close off the quote area
								if ( numQuotes > 0 )
								{
									inQuote = false;
								}

								// Anyway reset num quotes to zero
								numQuotes = 0;
							}
							
							// Now process the given character
							if ( currentChar == ',' && !inQuote )
							{
								// End word
								splitLine.Add( word.ToString() );
								word.Clear();
							}
							else
							{
								// Append to word
								word.Append( currentChar );
							}
						}
					}
					else
					{
						// Outside a quote - normal words/commas splitting up
						if ( currentChar == ',' )
						{
							splitLine.Add( word.ToString() );
							word.Clear();
						}
						else if ( currentChar == '\\' )
						{
							// Next char will be escaped
							esc = true;
						}
						else if ( currentChar == '\"' )
						{
							// set flag to in quote mode
							inQuote = true;
						}
						else
						{
							// append char to word
							word.Append( currentChar );
						}
					}
				}
				
				// Flush any quotes still pending at the end of the line
				word.Append( '"', numQuotes / 2 );
				// Add final word if there's any remaining chars left
				if ( word.Length > 0 )
				{
					// An empty last field is not added, so a trailing empty cell counts as a
					// missing column below. A line with no characters gives no fields and is
					// skipped.
					splitLine.Add( word.ToString() );
				}
				
				// Process split line
				if ( splitLine.Count > 0 )
				{
					// Check for start of processable lines
					if ( splitLine[0].StartsWith( "#" ) )
					{
						// Special Lines
						if ( splitLine[0] == "#Header" )
						{
							// Capture languages in file
							for ( int i=1; i<splitLine.Count; i++ )
							{
								// Each #Header line appends languages, because the list is never
								// cleared.
								languagesInFile.Add( splitLine[i] );
							}
						}
						else
						{
							// Ignore comments, etc
						}
					}
					else
					{
						// Language strings line
						if ( languagesInFile.Count == 0 )
						{
							// must have atleast one languagein file to add the string
							throw new Exception( "No known languages!" );
						}
						// Record strings in database
						string			strID = splitLine[0];
						for ( int i=0; i<languagesInFile.Count; i++ )
						{
							// String index is 1 based for actual starts
							int				strIndex = i+1;
							StringBuilder	strData;
							if ( strIndex < splitLine.Count )
							{
								// An empty cell and a missing column both give "?NT:id?", unlike
								// GetString's "?id?" for an unknown key.
								if ( splitLine[strIndex].Length == 0)
								{
									// produce missing translation msg
									strData = new StringBuilder( "?NT:" + strID + "?" );
								}
								else
								{
									// Record string
									strData = new StringBuilder( splitLine[strIndex] );
									// The two-character text /n also becomes a newline.
									// Typographic quotes and dashes become plain ASCII, and the
									// ellipsis becomes three dots.
									strData.Replace( "/n", "\n" );
									strData.Replace( '“', '"' );
									strData.Replace( '”', '"' );
									strData.Replace( '‒', '-' );
									strData.Replace( '–', '-' );
									strData.Replace( '—', '-' );
									strData.Replace( '―', '-' );
									strData.Replace( "…", "..." );
								}
							}
							else
							{
								// produce missing translation msg
								strData = new StringBuilder( "?NT:" + strID + "?" );
							}
							
							// Record db as language/strID
							string			keyStr = languagesInFile[i] + "/" + strID;
							outDB.database[keyStr] = strData.ToString();
						}
					}
				}
			}

			return outDB;
		}
		
		// Translates the stringID to a string in the given language, or "?<stringID>?" if not found
		public string GetString( string languageID, string stringID )
		{
			// Find string in current langauge
			
			// Record db as language/strID
			string				keyStr = languageID + "/" + stringID;
			string				outValue;
			if ( database.TryGetValue( keyStr, out outValue ) )
			{
				return outValue;
			}
			else
			{
				// not found
				return ( "?" + stringID + "?" );
			}
		}	
	}
}
