using System;
using Sce.PlayStation.Core;
using System.Collections.Generic;
using System.Globalization;

namespace PSSCommon
{
	// Keeps track of currently loaded text db and allows easy translation of strings.  Also keeps track of the current language and
	// localisation details on the system
	public class LocalisationManager
	{
		public static TextDB currentTextDB = null;
		
		// list of languages allowed by game manager
		private static string							currentLanguageSetting = "EnglishUK";
		/// <summary>
		/// Starts as en-GB to match the "EnglishUK" default; that default is never checked against
		/// the allowed list.
		/// </summary>
		private static System.Globalization.CultureInfo	culture = CultureInfo.CreateSpecificCulture( "en-GB" );
		private static List<string>						allowedLanguages = new List<string>();

		public static string currentLanguage
		{
			get
			{
				return currentLanguageSetting;
			}
			set
			{
				// Check the given string is in the allowed list
				if ( !allowedLanguages.Contains(value) )
				{
					// The list starts empty, so every language must be added with
					// AddAllowedLanguage before it can be set.
					throw new System.ArgumentException( "Language " + value + " is not in the allowed language list" );
				}
				currentLanguageSetting = value;
				// Must follow the assignment, as the culture is derived from
				// currentLanguageSetting.
				culture = GetCultureInfoFromLanguage();
			}
		}

		public static System.Globalization.CultureInfo currentCulture
		{
			get
			{
				return culture;
			}
		}
		
		public static void LoadTextDB( string filename )
		{
			currentTextDB = TextDB.LoadFromCSV( filename );
		}

		// Translates the given string based on the currently loaded TextDB.  If no DB is loaded or it's a non-localisable line (i.e. doesn't
		// start and end with %) then the original string is returned
		public static string Translate( string stringID )
		{
			// Also guards the stringID[0] index below; a null stringID throws here.
			if ( stringID.Length < 1 )
			{
				return stringID;
			}
			
			// Check for the escaped version of the token
			if ( stringID == "%" )
			{
				// A lone "%" would pass the first/last check below, and Substring(1, -1) would
				// then throw.
				return stringID;
			}
			
			// Check if the string ID is empty or without % either side (I.e. not to be translated)
			if ( stringID[0] != '%' || stringID[stringID.Length-1] != '%' )
			{
				return stringID;
			}

			// Currently can't have blank text db when translating a nontrivial string id
			if ( currentTextDB == null )
			{
				// Returns a visible marker instead of throwing when no DB is loaded.
				return ( "?NTDB:" + stringID + "?" );
			}
			
			// Okay so strip off these % and look it up in the text db
			stringID = stringID.Substring( 1, stringID.Length-2 );			
			// For example "%TITLE%" is looked up as "TITLE" under the current language.
			return currentTextDB.GetString( currentLanguage, stringID );
		}
		
		// Given a default language, returns a system language valid for the string tables being used
		public static string GetSystemLanguage( string defaultValue )
		{
			string				systemLangString = global::Sce.PlayStation.Core.Environment.SystemParameters.Language;
			string				language = defaultValue;
			
			if ( systemLangString == "en-GB" )
			{
				language = "EnglishUK";
			}
			else if ( systemLangString == "en-US" )
			{
				language = "EnglishUS";
			}
			else if ( systemLangString == "ja-JP" )
			{
				language = "Japanese";
			}
			else if ( systemLangString == "fr-FR" )
			{
				language = "French";
			}
			else if ( systemLangString == "es-ES" )
			{
				language = "Spanish";
			}
			else if ( systemLangString == "de-DE" )
			{
				language = "German";
			}
			else if ( systemLangString == "it-IT" )
			{
				language = "Italian";
			}
			else if ( systemLangString == "ko-KR" )
			{
				language = "Korean";
			}
			else if ( systemLangString == "nl-NL" )
			{
				language = "Dutch";
			}
			else if ( systemLangString == "pt-PT" )
			{
				language = "Portuguese";
			}
			else if ( systemLangString == "pt-BR" )
			{
				language = "PortugueseBrazil";
			}
			else if ( systemLangString == "ru-RU" )
			{
				language = "Russian";
			}
			else if ( systemLangString == "zh-Hant" )
			{
				language = "ChineseTraditional";
			}
			else if ( systemLangString == "zh-Hans" )
			{
				language = "ChineseSimplified";
			}
			else if ( systemLangString == "fi-FI" )
			{
				language = "Finnish";
			}
			else if ( systemLangString == "sv-SE" )
			{
				language = "Swedish";
			}
			else if ( systemLangString == "da-DK" )
			{
				language = "Danish";
			}
			else if ( systemLangString == "nb-NO" )
			{
				language = "Norwegian";
			}
			else if ( systemLangString == "pl-PL" )
			{
				language = "Polish";
			}
			
			// A system language with no mapping, or one not allowed, falls back to defaultValue.
			if ( language.Length > 0 && allowedLanguages.Contains(language) )
			{
				return language;
			}
			else
			{
				// Apply default
				return defaultValue;
			}
		}
		
		private static CultureInfo GetCultureInfoFromLanguage() 
		{
			if (currentLanguageSetting == "EnglishUK") return CultureInfo.CreateSpecificCulture("en-GB"); else
			if (currentLanguageSetting == "EnglishUS") return CultureInfo.CreateSpecificCulture("en-US"); else
			if (currentLanguageSetting == "French")    return CultureInfo.CreateSpecificCulture("fr-FR"); else
			if (currentLanguageSetting == "Italian")   return CultureInfo.CreateSpecificCulture("it-IT"); else
			if (currentLanguageSetting == "German")    return CultureInfo.CreateSpecificCulture("de-DE"); else
			if (currentLanguageSetting == "Spanish")   return CultureInfo.CreateSpecificCulture("es-ES"); 
			// Languages with no entry above, such as Japanese, format with the invariant culture.
			return CultureInfo.InvariantCulture; 
		}
		
		// Return a (potentially) downcast version of the allowed language list
		public static string[] GetAllowedLanguages()
		{
			// Returns a copy, so callers cannot change the allowed list.
			return allowedLanguages.ToArray();
		}

		public static void AddAllowedLanguage( string langName )
		{
			// Duplicates are not rejected.
			allowedLanguages.Add( langName );
		}
	}
}
