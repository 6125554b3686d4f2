/*
 * Expands %NAME% placeholder tokens in strings into course, lesson, database, media and export
 * values, and then adapts the result for use as a Windows path, a file name, a web reference, a
 * manifest or a metadata document. The constructors fill one shared Tokens table in a fixed order:
 * core values first, then lesson values, then media values and finally metadata values. Later
 * steps can therefore expand values that contain tokens set by earlier steps. AddExportTokens can
 * be called afterwards to add packaging tokens. Every Detokenize* method makes one pass over the
 * table and then replaces %NEW_GUID% with a fresh GUID.
 */
using System;
using System.Linq;
using System.Text;
using Talmezo.Tools;

namespace Talmezo.Components
{
    /// <summary>
    /// Holds the token table built for one lesson context and the rules that turn tokenized text
    /// into path-safe, file-name-safe or URL-escaped text.
    /// </summary>
    internal class Detokenizer
    {
        /// <summary>
        /// Lesson the token table was built for; the main constructor stores an empty string
        /// instead of null or empty input.
        /// </summary>
        public string LessonID
        {
            get;
            protected set;
        }

        /// <summary>
        /// Database the tokens were read from; AddExportTokens() reads the project's export
        /// properties through it again.
        /// </summary>
        public Talmezo.DB.ContentDatabase ContentDB
        {
            get;
            protected set;
        }

        /// <summary>
        /// Builds a table with no lesson context, using the course description that the database
        /// returns for GetCourseDescription(true).
        /// </summary>
        public Detokenizer(Talmezo.DB.ContentDatabase contentDB)
            :this("", contentDB.Course.GetCourseDescription(true), contentDB)
        {
        }

        /// <summary>
        /// Same as above, but with lesson-specific tokens for lessonID.
        /// </summary>
        public Detokenizer(string lessonID, Talmezo.DB.ContentDatabase contentDB)
            : this(lessonID, contentDB.Course.GetCourseDescription(true), contentDB)
        {
        }

        /// <summary>
        /// Uses a course description the caller already holds, with no lesson context.
        /// </summary>
        public Detokenizer(Talmezo.Persistence.CourseDescription course, Talmezo.DB.ContentDatabase contentDB)
            : this("", course, contentDB)
        {
        }

        // Construct a new detokenizer with a lessonID context
        public Detokenizer(string lessonID, Talmezo.Persistence.CourseDescription course, Talmezo.DB.ContentDatabase contentDB)
        {
            // Only the LessonID property is normalized; the lesson initializers below receive the
            // lessonID argument as it was passed.
            LessonID = string.IsNullOrEmpty(lessonID) ? string.Empty : lessonID;
            ContentDB = contentDB;

            // A course description without its own project properties falls back to the properties
            // stored in the database.
            Talmezo.Persistence.PersistedPropertiesCollection projectProperties = course.ProjectProperties == null ? contentDB.Course.GetProjectProperties() : course.ProjectProperties;
            // Missing "general" or "media" groups are replaced by empty collections, so every
            // later GetString call simply returns its default.
            Talmezo.Persistence.PersistedPropertiesCollection generalProperties = projectProperties.GetPPC("general", new Talmezo.Persistence.PersistedPropertiesCollection("properties"));
            Talmezo.Persistence.PersistedPropertiesCollection mediaProperties = projectProperties.GetPPC("media", new Talmezo.Persistence.PersistedPropertiesCollection("properties"));

            // ProjectRoot may itself contain core tokens; InitializeCoreTokens expands them before
            // it stores %PROJECT_ROOT%.
            string projectRoot = generalProperties.GetString("ProjectRoot", "");

            // Order matters: media paths go through DetokenizePath, which can only expand core and
            // lesson tokens that are already in the table.
            InitializeCoreTokens(projectRoot, contentDB, course);
            InitializeLessonTokens(lessonID, course);
            InitializeMediaTokens(mediaProperties);

            // Any failure while loading the lesson or reading its properties is swallowed, so
            // construction still succeeds. The %METADATA_*% tokens are then not in the table, and
            // those placeholders stay in the text unchanged.
            try
            {
                InitializeMetadataTokens(contentDB.Lessons.GetLesson(lessonID));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shared token table, keyed by the full token text including both percent signs. The
        /// initializer runs before any constructor body, so the Initialize* methods can write to
        /// it.
        /// </summary>
        public Talmezo.Persistence.PersistedPropertiesCollection Tokens
        {
            get;
            protected set;
        } = new Talmezo.Persistence.PersistedPropertiesCollection("tokens");

        /// <summary>
        /// Produce a detokenized copy of the passed path.
        /// This method also ensures the string is safe to be used in a windows local or network path format.
        /// WARNING!  This path should not be used with web content regardless of local or server based access.
        /// </summary>
        /// <param name="source">Filename with tokens that need to be replaced</param>
        /// <returns>A detokenized copy of the passed path.</returns>
        public string DetokenizePath(string source)
        {
            // Expansion happens first and path cleanup second, so characters that come from token
            // values are cleaned as well.
            return SafePathname(DetokenizeString(source));
        }

        /// <summary>
        /// Expands tokens and then removes the characters that SafeFilename strips, with no
        /// substitute.
        /// </summary>
        public string DetokenizeFilename(string source)
        {
            return SafeFilename(DetokenizeString(source));
        }

        /// <summary>
        /// Expands tokens, then turns backslashes into slashes and URL-escapes the result.
        /// </summary>
        public string DetokenizeWebReference(string source)
        {
            return WebifyPath(DetokenizeString(source));
        }

        /// <summary>
        /// Single pass in the order of Tokens.PropertyNames. A token that appears inside another
        /// token's value is expanded only if it comes later in that order. The closing percent sign
        /// keeps a shorter name from matching inside a longer one: %COURSE_TITLE% does not occur in
        /// %COURSE_TITLE_PATH%.
        /// </summary>
        public string DetokenizeString(string source)
        {
            // Null and empty input are returned unchanged, so null never reaches the replacement
            // calls.
            if (string.IsNullOrEmpty(source)) return source;

            foreach (string token in Tokens.PropertyNames)
            {
                source = source.ReplaceIgnoreCase(token, Tokens.GetString(token, ""));
            }

            // The GUID is generated once per call, so every %NEW_GUID% in one string gets the same
            // "D"-format value (hyphenated hex). Each separate call gets a new one.
            source = source.ReplaceIgnoreCase("%NEW_GUID%", System.Guid.NewGuid().ToString("D"));

            return source;
        }

        /// <summary>
        /// Like DetokenizeString, but values of tokens whose names contain _PATH% or _FILENAME% are
        /// web-escaped before they are inserted, which suits references inside a package manifest.
        /// </summary>
        public string DetokenizeManifest(string source)
        {
            if (string.IsNullOrEmpty(source)) return source;

            foreach (string token in Tokens.PropertyNames)
            {
                // The check is on the token name, not its value; %COURSE_TITLE_PATH% and
                // %PACKAGE_LESSON_FILENAME% both take the web branch.
                if (token.ContainsIgnoreCase("_PATH%"))
                {
                    source = source.ReplaceIgnoreCase(token, WebifyPath(Tokens.GetString(token, "")));
                }
                else if (token.ContainsIgnoreCase("_FILENAME%"))
                {
                    source = source.ReplaceIgnoreCase(token, WebifyPath(Tokens.GetString(token, "")));
                }
                else
                {
                    // All other tokens, such as titles and identifiers, are inserted as raw text.
                    source = source.ReplaceIgnoreCase(token, Tokens.GetString(token, ""));
                }
            }

            source = source.ReplaceIgnoreCase("%NEW_GUID%", System.Guid.NewGuid().ToString("D"));

            return source;
        }

        /// <summary>
        /// Same rules as DetokenizeManifest, plus one special case: the keyword list becomes a
        /// sequence of XML elements.
        /// </summary>
        public string DetokenizeMetadata(string source)
        {
            if (string.IsNullOrEmpty(source)) return source;

            foreach (string token in Tokens.PropertyNames)
            {
                if (token.ContainsIgnoreCase("_PATH%"))
                {
                    source = source.ReplaceIgnoreCase(token, WebifyPath(Tokens.GetString(token, "")));
                }
                else if (token.ContainsIgnoreCase("_FILENAME%"))
                {
                    source = source.ReplaceIgnoreCase(token, WebifyPath(Tokens.GetString(token, "")));
				}
				else if (token.ContainsIgnoreCase("%METADATA_KEYWORDS%"))
				{
					// Keywords are stored separated by ';'. Empty entries are dropped, so "a;;b;"
					// gives two keywords.
					string[] keywords = Tokens.GetString(token, "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
					string keywordElements = string.Empty;
					foreach(string keyword in keywords)
					{
						// Each keyword is XML-escaped. For "a;b & c" the result is
						// <keyword><string>a</string></keyword><keyword><string>b &amp;
						// c</string></keyword>. An empty keyword string inserts nothing.
						keywordElements += string.Format("<keyword><string>{0}</string></keyword>",System.Security.SecurityElement.Escape(keyword));
					}
					// The whole element sequence replaces the token, so the template has to place
					// %METADATA_KEYWORDS% where keyword elements are expected.
					source = source.ReplaceIgnoreCase(token, keywordElements);
				}
				else
				{
					source = source.ReplaceIgnoreCase(token, Tokens.GetString(token, ""));
                }
            }

            source = source.ReplaceIgnoreCase("%NEW_GUID%", System.Guid.NewGuid().ToString("D"));

            return source;
        }

        /// <summary>
        /// Add exporting-specific tokens to the table based on supplied export properties.
        /// </summary>
        public void AddExportTokens()
        {
            // A project with no "export" group gets an empty collection, so every export token
            // takes its default from the overload below.
            AddExportTokens(ContentDB.Course.GetProjectProperties().GetPPC("export", new Persistence.PersistedPropertiesCollection("export")));
        }

        /// <summary>
        /// Add exporting-specific tokens to the table based on supplied export properties.
        /// </summary>
        /// <param name="exportProperties">Export Properties to pull the tokens from.</param>
        public void AddExportTokens(Talmezo.Persistence.PersistedPropertiesCollection exportProperties)
        {
            // Defaults when unset: data folder "data", media folder "media", lesson file
            // "lesson.xml", manifest "imsmanifest.xml", metadata "course_metadata.xml". All other
            // values default to empty.
            AddExportTokens(exportProperties.GetString("OtherSource", ""), exportProperties.GetString("RootPath", ""), exportProperties.GetString("DataPath", "data"),
                exportProperties.GetString("MediaPath", "media"), exportProperties.GetString("OtherPath", ""), exportProperties.GetString("LessonFilename", "lesson.xml"),
                exportProperties.GetString("ManifestFilename", "imsmanifest.xml"), exportProperties.GetString("MetadataFilename", "course_metadata.xml"),
                exportProperties.GetString("AdditionalSource", ""), exportProperties.GetString("AdditionalPath", ""), exportProperties.GetString("ZipFilename", ""));
        }

        /// <summary>
        /// Add exporting-specific tokens to the table.
        /// </summary>
        /// <param name="shellSourcePath">Path to root of HTML Shell source files.</param>
        /// <param name="packageRootPath">Package Root Path.</param>
        /// <param name="lessonDataPath">Package Path To Lesson Data.</param>
        /// <param name="lessonMediaPath">Package Path To Lesson Media.</param>
        /// <param name="shellFilesPath">Package Shell Files Path.</param>
        /// <param name="lessonFilename">Package Lesson Filename.</param>
        /// <param name="manifestFilename">Package Manifest Filename.</param>
        /// <param name="metadataFilename">Package Metadata Filename.</param>
        /// <param name="additionalSourcePath">Additional Source Files Path.</param>
        /// <param name="additionalFilesPath">Additional Files Path.</param>
        /// <param name="zipFilename">Zip File Name.</param>
        public void AddExportTokens(string shellSourcePath, string packageRootPath, string lessonDataPath, string lessonMediaPath, string shellFilesPath, string lessonFilename, string manifestFilename, string metadataFilename, string additionalSourcePath, string additionalFilesPath, string zipFilename)
        {
            //%SHELL_SOURCE_PATH%
            shellSourcePath = GetNonRecursivePathToken(shellSourcePath, "%SHELL_SOURCE_PATH%");
            //%PACKAGE_ROOT_PATH%
            packageRootPath = GetNonRecursivePathToken(packageRootPath, "%PACKAGE_ROOT_PATH%");
            //%PACKAGE_LESSON_DATA_PATH%
            lessonDataPath = GetNonRecursivePathToken(lessonDataPath, "%PACKAGE_LESSON_DATA_PATH%");
            //%PACKAGE_LESSON_MEDIA_PATH%
            lessonMediaPath = GetNonRecursivePathToken(lessonMediaPath, "%PACKAGE_LESSON_MEDIA_PATH%");
            //%PACKAGE_SHELL_PATH%
            shellFilesPath = GetNonRecursivePathToken(shellFilesPath, "%PACKAGE_SHELL_PATH%");
            //%PACKAGE_LESSON_FILENAME%
            lessonFilename = GetNonRecursiveFilenameToken(lessonFilename, "%PACKAGE_LESSON_FILENAME%");
            //%MANIFEST_FILENAME%
            manifestFilename = GetNonRecursivePathToken(manifestFilename, "%MANIFEST_FILENAME%");
            //%METADATA_FILENAME%
            metadataFilename = GetNonRecursivePathToken(metadataFilename, "%METADATA_FILENAME%");
            //%ADDITIONAL_SOURCE_PATH%
            additionalSourcePath = GetNonRecursivePathToken(additionalSourcePath, "%ADDITIONAL_SOURCE_PATH%");
            //%PACKAGE_ADDITIONAL_PATH%
            additionalFilesPath = GetNonRecursivePathToken(additionalFilesPath, "%PACKAGE_ADDITIONAL_PATH%");
            //%PACKAGE_ZIP_FILENAME%
            zipFilename = GetNonRecursiveFilenameToken(zipFilename, "%PACKAGE_ZIP_FILENAME%");

            //Remove circular references:

            //Shell Source
            shellSourcePath = RemoveCircularReference(shellSourcePath, "%SHELL_SOURCE_PATH%", packageRootPath, "%PACKAGE_ROOT_PATH%");
            // Each value has already had its own token stripped and been expanded against the
            // current table. Now every pair of values that name each other is resolved by removing
            // the other token from the left-hand value only. The order of the calls below decides
            // which side of each pair keeps its reference.
            shellSourcePath = RemoveCircularReference(shellSourcePath, "%SHELL_SOURCE_PATH%", lessonDataPath, "%PACKAGE_LESSON_DATA_PATH%");
            shellSourcePath = RemoveCircularReference(shellSourcePath, "%SHELL_SOURCE_PATH%", lessonMediaPath, "%PACKAGE_LESSON_MEDIA_PATH%");
            shellSourcePath = RemoveCircularReference(shellSourcePath, "%SHELL_SOURCE_PATH%", shellFilesPath, "%PACKAGE_SHELL_PATH%");
            shellSourcePath = RemoveCircularReference(shellSourcePath, "%SHELL_SOURCE_PATH%", lessonFilename, "%PACKAGE_LESSON_FILENAME%");

            //Additional Source Path
            additionalSourcePath = RemoveCircularReference(additionalSourcePath, "%ADDITIONAL_SOURCE_PATH%", shellSourcePath, "%SHELL_SOURCE_PATH%");
            // The additional source path gives way to the shell source path and to all package
            // paths, so the package paths keep any reference to it.
            additionalSourcePath = RemoveCircularReference(additionalSourcePath, "%ADDITIONAL_SOURCE_PATH%", packageRootPath, "%PACKAGE_ROOT_PATH%");
            additionalSourcePath = RemoveCircularReference(additionalSourcePath, "%ADDITIONAL_SOURCE_PATH%", lessonDataPath, "%PACKAGE_LESSON_DATA_PATH%");
            additionalSourcePath = RemoveCircularReference(additionalSourcePath, "%ADDITIONAL_SOURCE_PATH%", lessonMediaPath, "%PACKAGE_LESSON_MEDIA_PATH%");
            additionalSourcePath = RemoveCircularReference(additionalSourcePath, "%ADDITIONAL_SOURCE_PATH%", shellFilesPath, "%PACKAGE_SHELL_PATH%");
            additionalSourcePath = RemoveCircularReference(additionalSourcePath, "%ADDITIONAL_SOURCE_PATH%", lessonFilename, "%PACKAGE_LESSON_FILENAME%");

            //Package Root Path
            packageRootPath = RemoveCircularReference(packageRootPath, "%PACKAGE_ROOT_PATH%", lessonDataPath, "%PACKAGE_LESSON_DATA_PATH%");
            // The package root gives way to the data, media and shell paths and to the lesson file
            // name.
            packageRootPath = RemoveCircularReference(packageRootPath, "%PACKAGE_ROOT_PATH%", lessonMediaPath, "%PACKAGE_LESSON_MEDIA_PATH%");
            packageRootPath = RemoveCircularReference(packageRootPath, "%PACKAGE_ROOT_PATH%", shellFilesPath, "%PACKAGE_SHELL_PATH%");
            packageRootPath = RemoveCircularReference(packageRootPath, "%PACKAGE_ROOT_PATH%", lessonFilename, "%PACKAGE_LESSON_FILENAME%");

            //Lesson Data Path
            lessonDataPath = RemoveCircularReference(lessonDataPath, "%PACKAGE_LESSON_DATA_PATH%", lessonMediaPath, "%PACKAGE_LESSON_MEDIA_PATH%");
            // The data path gives way only to the paths listed after it; its pairing with the
            // package root was already settled in favor of the data path.
            lessonDataPath = RemoveCircularReference(lessonDataPath, "%PACKAGE_LESSON_DATA_PATH%", shellFilesPath, "%PACKAGE_SHELL_PATH%");
            lessonDataPath = RemoveCircularReference(lessonDataPath, "%PACKAGE_LESSON_DATA_PATH%", lessonFilename, "%PACKAGE_LESSON_FILENAME%");

            // The media path gives way to the shell path and to the lesson file name.
            lessonMediaPath = RemoveCircularReference(lessonMediaPath, "%PACKAGE_LESSON_MEDIA_PATH%", shellFilesPath, "%PACKAGE_SHELL_PATH%");
            lessonMediaPath = RemoveCircularReference(lessonMediaPath, "%PACKAGE_LESSON_MEDIA_PATH%", lessonFilename, "%PACKAGE_LESSON_FILENAME%");

            // Last pair: the shell files path gives way to the lesson file name.
            shellFilesPath = RemoveCircularReference(shellFilesPath, "%PACKAGE_SHELL_PATH%", lessonFilename, "%PACKAGE_LESSON_FILENAME%");

            // First store: values still hold the tokens that survived, so the expansion pass below
            // can resolve references between export values.
            Tokens.SetString("%SHELL_SOURCE_PATH%", shellSourcePath, Talmezo.Persistence.EncodingTypes.None);
            Tokens.SetString("%ADDITIONAL_SOURCE_PATH%", additionalSourcePath, Talmezo.Persistence.EncodingTypes.None);

            Tokens.SetString("%PACKAGE_ROOT_PATH%", packageRootPath, Talmezo.Persistence.EncodingTypes.None);
            Tokens.SetString("%PACKAGE_LESSON_DATA_PATH%", lessonDataPath, Talmezo.Persistence.EncodingTypes.None);
            Tokens.SetString("%PACKAGE_LESSON_MEDIA_PATH%", lessonMediaPath, Talmezo.Persistence.EncodingTypes.None);
            Tokens.SetString("%PACKAGE_SHELL_PATH%", shellFilesPath, Talmezo.Persistence.EncodingTypes.None);
            Tokens.SetString("%PACKAGE_ADDITIONAL_PATH%", additionalFilesPath, Talmezo.Persistence.EncodingTypes.None);

            Tokens.SetString("%PACKAGE_LESSON_FILENAME%", lessonFilename, Talmezo.Persistence.EncodingTypes.None);
            Tokens.SetString("%PACKAGE_ZIP_FILENAME%", zipFilename, Talmezo.Persistence.EncodingTypes.None);

            Tokens.SetString("%MANIFEST_FILENAME%", manifestFilename, Talmezo.Persistence.EncodingTypes.None);
            Tokens.SetString("%METADATA_FILENAME%", metadataFilename, Talmezo.Persistence.EncodingTypes.None);

            //Removal of circular references is complete now that we're done with the detokenization that required them.
            //Fully detokenize, then re-add to tokens because we still need the circularly referenced tokens.

            shellSourcePath = DetokenizePath(shellSourcePath);
            // Second pass: each value is expanded once against the table that now holds every
            // export value. For example, a data path of "%PACKAGE_ROOT_PATH%\data" with a root of
            // "C:\out" becomes "C:\out\data". A reference nested two levels deep resolves only if
            // the table order reaches the inner token later.
            additionalSourcePath = DetokenizePath(additionalSourcePath);

            packageRootPath = DetokenizePath(packageRootPath);
            lessonDataPath = DetokenizePath(lessonDataPath);
            lessonMediaPath = DetokenizePath(lessonMediaPath);
            shellFilesPath = DetokenizePath(shellFilesPath);
            additionalFilesPath = DetokenizePath(additionalFilesPath);

            lessonFilename = DetokenizePath(lessonFilename);
            zipFilename = DetokenizePath(zipFilename);

            manifestFilename = DetokenizePath(manifestFilename);
            metadataFilename = DetokenizePath(metadataFilename);

            // The expanded values replace the raw ones, so later Detokenize* calls insert finished
            // paths.
            Tokens.SetString("%SHELL_SOURCE_PATH%", shellSourcePath, Talmezo.Persistence.EncodingTypes.None);
            Tokens.SetString("%ADDITIONAL_SOURCE_PATH%", additionalSourcePath, Talmezo.Persistence.EncodingTypes.None);

            Tokens.SetString("%PACKAGE_ROOT_PATH%", packageRootPath, Talmezo.Persistence.EncodingTypes.None);
            Tokens.SetString("%PACKAGE_LESSON_DATA_PATH%", lessonDataPath, Talmezo.Persistence.EncodingTypes.None);
            Tokens.SetString("%PACKAGE_LESSON_MEDIA_PATH%", lessonMediaPath, Talmezo.Persistence.EncodingTypes.None);
            Tokens.SetString("%PACKAGE_SHELL_PATH%", shellFilesPath, Talmezo.Persistence.EncodingTypes.None);
            Tokens.SetString("%PACKAGE_ADDITIONAL_PATH%", additionalFilesPath, Talmezo.Persistence.EncodingTypes.None);

            Tokens.SetString("%PACKAGE_LESSON_FILENAME%", lessonFilename, Talmezo.Persistence.EncodingTypes.None);
            Tokens.SetString("%PACKAGE_ZIP_FILENAME%", zipFilename, Talmezo.Persistence.EncodingTypes.None);

            Tokens.SetString("%MANIFEST_FILENAME%", manifestFilename, Talmezo.Persistence.EncodingTypes.None);
            Tokens.SetString("%METADATA_FILENAME%", metadataFilename, Talmezo.Persistence.EncodingTypes.None);
        }

        /// <summary>
        /// Initialize tokens that aren't dependent on lesson or media information.
        /// </summary>
        protected void InitializeCoreTokens(string projectRoot, Talmezo.DB.ContentDatabase contentDB, Talmezo.Persistence.CourseDescription course)
        {
            // The application folder is taken from the Visual Basic application services of the
            // running program.
            Tokens.SetString("%APP_PATH%", new Microsoft.VisualBasic.ApplicationServices.ApplicationBase().Info.DirectoryPath, Talmezo.Persistence.EncodingTypes.None);
            // File-based databases supply a folder and use their title as the catalog. SQL
            // databases get an empty %MDB_PATH% and their content catalog. Any other database type
            // sets neither token.
            if (contentDB is Talmezo.DB.MDBContentDatabase)
            {
                Tokens.SetString("%MDB_PATH%", (contentDB as Talmezo.DB.MDBContentDatabase).DirectoryName, Talmezo.Persistence.EncodingTypes.None);
                Tokens.SetString("%DATABASE_CATALOG%", contentDB.Title, Talmezo.Persistence.EncodingTypes.None);
            }
            else if (contentDB is Talmezo.DB.SQLContentDatabase)
            {
                Tokens.SetString("%MDB_PATH%", "", Talmezo.Persistence.EncodingTypes.None);
                Tokens.SetString("%DATABASE_CATALOG%", (contentDB as Talmezo.DB.SQLContentDatabase).ContentCatalog, Talmezo.Persistence.EncodingTypes.None);
            }

            // Each title and identifier is stored three ways: raw, path-safe and file-name-safe,
            // so templates can choose the form they need.
            Tokens.SetString("%DATABASE_TITLE%", contentDB.Title, Talmezo.Persistence.EncodingTypes.None);
            Tokens.SetString("%DATABASE_TITLE_PATH%", SafePathname(contentDB.Title), Talmezo.Persistence.EncodingTypes.None);
            Tokens.SetString("%DATABASE_TITLE_FILENAME%", SafeFilename(contentDB.Title), Talmezo.Persistence.EncodingTypes.None);

            Tokens.SetString("%COURSE_TITLE%", course.Title, Talmezo.Persistence.EncodingTypes.None);
            Tokens.SetString("%COURSE_TITLE_PATH%", SafePathname(course.Title), Talmezo.Persistence.EncodingTypes.None);
            Tokens.SetString("%COURSE_TITLE_FILENAME%", SafeFilename(course.Title), Talmezo.Persistence.EncodingTypes.None);

            Tokens.SetString("%COURSE_IDENTIFIER%", course.Identifier, Talmezo.Persistence.EncodingTypes.None);
            Tokens.SetString("%COURSE_IDENTIFIER_PATH%", SafePathname(course.Identifier), Talmezo.Persistence.EncodingTypes.None);
            Tokens.SetString("%COURSE_IDENTIFIER_FILENAME%", SafeFilename(course.Identifier), Talmezo.Persistence.EncodingTypes.None);

            Tokens.SetString("%COURSE_CLASSIFICATION%", course.Classification, Talmezo.Persistence.EncodingTypes.None);

            // ProjectRoot is expanded explicitly from the core tokens only, one per line, because
            // lesson and media tokens do not exist yet. The order of these lines has no effect,
            // since the closing percent sign keeps a shorter name from matching inside a longer
            // one.
            projectRoot = projectRoot.ReplaceIgnoreCase("%APP_PATH%", Tokens.GetString("%APP_PATH%", ""));
            projectRoot = projectRoot.ReplaceIgnoreCase("%MDB_PATH%", Tokens.GetString("%MDB_PATH%", ""));
            projectRoot = projectRoot.ReplaceIgnoreCase("%DATABASE_CATALOG%", Tokens.GetString("%DATABASE_CATALOG%", ""));
            projectRoot = projectRoot.ReplaceIgnoreCase("%DATABASE_TITLE%", Tokens.GetString("%DATABASE_TITLE%", ""));
            projectRoot = projectRoot.ReplaceIgnoreCase("%DATABASE_TITLE_PATH%", Tokens.GetString("%DATABASE_TITLE_PATH%", ""));
            projectRoot = projectRoot.ReplaceIgnoreCase("%DATABASE_TITLE_FILENAME%", Tokens.GetString("%DATABASE_TITLE_FILENAME%", ""));
            projectRoot = projectRoot.ReplaceIgnoreCase("%COURSE_TITLE%", Tokens.GetString("%COURSE_TITLE%", ""));
            projectRoot = projectRoot.ReplaceIgnoreCase("%COURSE_TITLE_PATH%", Tokens.GetString("%COURSE_TITLE_PATH%", ""));
            projectRoot = projectRoot.ReplaceIgnoreCase("%COURSE_TITLE_FILENAME%", Tokens.GetString("%COURSE_TITLE_FILENAME%", ""));
            projectRoot = projectRoot.ReplaceIgnoreCase("%COURSE_IDENTIFIER%", Tokens.GetString("%COURSE_IDENTIFIER%", ""));
            projectRoot = projectRoot.ReplaceIgnoreCase("%COURSE_IDENTIFIER_PATH%", Tokens.GetString("%COURSE_IDENTIFIER_PATH%", ""));
            projectRoot = projectRoot.ReplaceIgnoreCase("%COURSE_IDENTIFIER_FILENAME%", Tokens.GetString("%COURSE_IDENTIFIER_FILENAME%", ""));

            // The expanded root is stored as a cleaned path. For example,
            // "%APP_PATH%\Projects\%COURSE_TITLE_PATH%" gives the application folder followed by
            // Projects and the course folder.
            Tokens.SetString("%PROJECT_ROOT%", SafePathname(projectRoot), Talmezo.Persistence.EncodingTypes.None);
        }

        /// <summary>
        /// Initialize Lesson ID centric tokens
        /// </summary>
        protected void InitializeLessonTokens(string lessonID, Talmezo.Persistence.CourseDescription course)
        {
            // An ID that the course does not list gets the Unknown lesson type, stored as its
            // integer value.
            if (course.LessonDescriptions.Contains(lessonID))
            {
                Tokens.SetInt("%LESSON_TYPE%", (int)course.LessonDescriptions[lessonID].LessonType, Talmezo.Persistence.EncodingTypes.None);
            }
            else
            {
               Tokens.SetInt("%LESSON_TYPE%", (int)Talmezo.Persistence.LessonTypes.Unknown, Talmezo.Persistence.EncodingTypes.None);
            }

            // GetValidDescription never returns null, so the title and identifier reads below need
            // no checks; an unknown ID yields placeholders.
            Talmezo.Persistence.LessonDescription lesson = GetValidDescription(course, lessonID, Talmezo.Persistence.RelativeLocations.Current);
            Tokens.SetString("%LESSON_ID%", lessonID, Talmezo.Persistence.EncodingTypes.None);
            Tokens.SetString("%LESSON_TITLE%", lesson.Title, Talmezo.Persistence.EncodingTypes.None);
            Tokens.SetString("%LESSON_IDENTIFIER%", lesson.Identifier, Talmezo.Persistence.EncodingTypes.None);
            Tokens.SetString("%LESSON_TITLE_FILENAME%", SafeFilename(lesson.Title), Talmezo.Persistence.EncodingTypes.None);
            Tokens.SetString("%LESSON_IDENTIFIER_FILENAME%", SafeFilename(lesson.Identifier), Talmezo.Persistence.EncodingTypes.None);

            // With no parent or top ancestor, these tokens are set to empty strings, so they
            // disappear when expanded.
            Talmezo.Persistence.LessonDescription parent = GetValidDescription(course, lessonID, Talmezo.Persistence.RelativeLocations.Parent);
            Tokens.SetString("%PARENT_ID%", parent.LessonID, Talmezo.Persistence.EncodingTypes.None);
            Tokens.SetString("%PARENT_TITLE%", parent.Title, Talmezo.Persistence.EncodingTypes.None);
            Tokens.SetString("%PARENT_IDENTIFIER%", parent.Identifier, Talmezo.Persistence.EncodingTypes.None);
            Tokens.SetString("%PARENT_TITLE_FILENAME%", SafeFilename(parent.Title), Talmezo.Persistence.EncodingTypes.None);
            Tokens.SetString("%PARENT_IDENTIFIER_FILENAME%", SafeFilename(parent.Identifier), Talmezo.Persistence.EncodingTypes.None);

            Talmezo.Persistence.LessonDescription top = GetValidDescription(course, lessonID, Talmezo.Persistence.RelativeLocations.TopAncestor);
            Tokens.SetString("%TOP_ID%", top.LessonID, Talmezo.Persistence.EncodingTypes.None);
            Tokens.SetString("%TOP_TITLE%", top.Title, Talmezo.Persistence.EncodingTypes.None);
            Tokens.SetString("%TOP_IDENTIFIER%", top.Identifier, Talmezo.Persistence.EncodingTypes.None);
            Tokens.SetString("%TOP_TITLE_FILENAME%", SafeFilename(top.Title), Talmezo.Persistence.EncodingTypes.None);
            Tokens.SetString("%TOP_IDENTIFIER_FILENAME%", SafeFilename(top.Identifier), Talmezo.Persistence.EncodingTypes.None);

            // The lesson path tokens start as the lesson's own file-safe name, and each ancestor
            // is added in front of them below.
            Tokens.SetString("%LESSON_TITLE_PATH%", SafeFilename(lesson.Title), Talmezo.Persistence.EncodingTypes.None);
            Tokens.SetString("%LESSON_IDENTIFIER_PATH%", SafeFilename(lesson.Identifier), Talmezo.Persistence.EncodingTypes.None);
            // Walks upward starting at the parent and stops as soon as the lookup gives null.
            Talmezo.Persistence.LessonDescription ancestor = course.LessonDescriptions[course.Map.ParentOf(lessonID)];
            while (ancestor != null)
            {
                // Path.Combine puts the ancestor in front. For Intro > Module 1 > Quiz, this gives
                // "Module 1\Quiz" and then "Intro\Module 1\Quiz".
                Tokens.SetString("%LESSON_TITLE_PATH%", System.IO.Path.Combine(SafeFilename(ancestor.Title), Tokens.GetString("%LESSON_TITLE_PATH%", "")), Talmezo.Persistence.EncodingTypes.None);
                Tokens.SetString("%LESSON_IDENTIFIER_PATH%", System.IO.Path.Combine(SafeFilename(ancestor.Identifier), Tokens.GetString("%LESSON_IDENTIFIER_PATH%", "")), Talmezo.Persistence.EncodingTypes.None);
                // Parent path tokens start missing, so GetString returns "" and the first ancestor
                // alone becomes the value, as in "Module 1" and then "Intro\Module 1". A lesson
                // with no parent never sets them.
                Tokens.SetString("%PARENT_TITLE_PATH%", System.IO.Path.Combine(SafeFilename(ancestor.Title), Tokens.GetString("%PARENT_TITLE_PATH%", "")), Talmezo.Persistence.EncodingTypes.None);
                Tokens.SetString("%PARENT_IDENTIFIER_PATH%", System.IO.Path.Combine(SafeFilename(ancestor.Identifier), Tokens.GetString("%PARENT_IDENTIFIER_PATH%", "")), Talmezo.Persistence.EncodingTypes.None);
                ancestor = course.LessonDescriptions[course.Map.ParentOf(ancestor.LessonID)];
            }
            // The top ancestor has no ancestors of its own, so its path is just its file-safe
            // name.
            Tokens.SetString("%TOP_TITLE_PATH%", SafeFilename(top.Title), Talmezo.Persistence.EncodingTypes.None);
            Tokens.SetString("%TOP_IDENTIFIER_PATH%", SafeFilename(top.Identifier), Talmezo.Persistence.EncodingTypes.None);

            // Flattens each path into one file name by turning separators into "_": "Intro\Module
            // 1\Quiz" becomes "Intro_Module 1_Quiz". An unset parent path flattens to "".
            Tokens.SetString("%LESSON_TITLE_PATH_FILENAME%", SafeFilename(Tokens.GetString("%LESSON_TITLE_PATH%", ""), "_"), Talmezo.Persistence.EncodingTypes.None);
            Tokens.SetString("%LESSON_IDENTIFIER_PATH_FILENAME%", SafeFilename(Tokens.GetString("%LESSON_IDENTIFIER_PATH%", ""), "_"), Talmezo.Persistence.EncodingTypes.None);
            Tokens.SetString("%PARENT_TITLE_PATH_FILENAME%", SafeFilename(Tokens.GetString("%PARENT_TITLE_PATH%", ""), "_"), Talmezo.Persistence.EncodingTypes.None);
            Tokens.SetString("%PARENT_IDENTIFIER_PATH_FILENAME%", SafeFilename(Tokens.GetString("%PARENT_IDENTIFIER_PATH%", ""), "_"), Talmezo.Persistence.EncodingTypes.None);
            Tokens.SetString("%TOP_TITLE_PATH_FILENAME%", SafeFilename(Tokens.GetString("%TOP_TITLE_PATH%", ""), "_"), Talmezo.Persistence.EncodingTypes.None);
            Tokens.SetString("%TOP_IDENTIFIER_PATH_FILENAME%", SafeFilename(Tokens.GetString("%TOP_IDENTIFIER_PATH%", ""), "_"), Talmezo.Persistence.EncodingTypes.None);
        }

        /// <summary>
        /// Initialize Media related tokens.
        /// </summary>
        protected void InitializeMediaTokens(Talmezo.Persistence.PersistedPropertiesCollection mediaProperties)
        {
            // Missing media settings default to empty strings, which expand to empty paths.
            string mediaPath = mediaProperties.GetString("MediaPath", "");
            string projectReportPath = mediaProperties.GetString("ProjectReportPath", "");
            string reportSubstitutionPath = mediaProperties.GetString("ReportSubstitutionPath", "");

            // Each value is stripped of its own token and expanded first. For example, a MediaPath
            // of "%MEDIA_PATH%\img" becomes "\img", which SafePathname turns into ".\img".
            mediaPath = GetNonRecursivePathToken(mediaPath, "%MEDIA_PATH%");
            projectReportPath = GetNonRecursivePathToken(projectReportPath, "%REPORT_PATH%");
            reportSubstitutionPath = GetNonRecursivePathToken(reportSubstitutionPath, "%REPORT_MEDIA_PATH%");

            // Pairs that reference each other are broken in favor of the report paths; for
            // example, %MEDIA_PATH% loses its %REPORT_PATH% reference.
            mediaPath = RemoveCircularReference(mediaPath, "%MEDIA_PATH%", projectReportPath, "%REPORT_PATH%");
            mediaPath = RemoveCircularReference(mediaPath, "%MEDIA_PATH%", reportSubstitutionPath, "%REPORT_MEDIA_PATH%");
            projectReportPath = RemoveCircularReference(projectReportPath, "%REPORT_PATH%", reportSubstitutionPath, "%REPORT_MEDIA_PATH%");

            // Stored with any references that remain, so the expansion below can fill in values
            // from the other media tokens.
            Tokens.SetString("%MEDIA_PATH%", mediaPath, Talmezo.Persistence.EncodingTypes.None);
            Tokens.SetString("%REPORT_PATH%", projectReportPath, Talmezo.Persistence.EncodingTypes.None);
            Tokens.SetString("%REPORT_MEDIA_PATH%", reportSubstitutionPath, Talmezo.Persistence.EncodingTypes.None);

            // One more expansion pass, after which the finished paths replace the raw ones.
            mediaPath = DetokenizePath(mediaPath);
            projectReportPath = DetokenizePath(projectReportPath);
            reportSubstitutionPath = DetokenizePath(reportSubstitutionPath);

            Tokens.SetString("%MEDIA_PATH%", mediaPath, Talmezo.Persistence.EncodingTypes.None);
            Tokens.SetString("%REPORT_PATH%", projectReportPath, Talmezo.Persistence.EncodingTypes.None);
            Tokens.SetString("%REPORT_MEDIA_PATH%", reportSubstitutionPath, Talmezo.Persistence.EncodingTypes.None);
        }
		/// <summary>
        /// Initialize metadata related tokens.
        /// </summary>
		protected void InitializeMetadataTokens(Talmezo.Persistence.Lesson lesson)
		{
			// Reads the lesson's own Meta_* properties, defaulting to empty strings. Keywords stay
			// as the raw ';'-separated text until DetokenizeMetadata turns them into elements.
			Tokens.SetString("%METADATA_DESCRIPTION%",lesson.Properties.GetString("Meta_Description",string.Empty), Talmezo.Persistence.EncodingTypes.None);
			Tokens.SetString("%METADATA_KEYWORDS%",lesson.Properties.GetString("Meta_Keywords",string.Empty), Talmezo.Persistence.EncodingTypes.None);
			Tokens.SetString("%METADATA_COURSE_NUMBER%",lesson.Properties.GetString("Meta_CourseNumber",string.Empty), Talmezo.Persistence.EncodingTypes.None);
			Tokens.SetString("%METADATA_ENTRY%",lesson.Properties.GetString("Meta_Entry",string.Empty), Talmezo.Persistence.EncodingTypes.None);
			Tokens.SetString("%METADATA_PREFIX%",lesson.Properties.GetString("Meta_Prefix",string.Empty), Talmezo.Persistence.EncodingTypes.None);
		}

        /// <summary>
        /// Check a course's LessonDescriptions for a valid Description based on a lessonID and relativeLocation.
        /// </summary>
        /// <returns>LessonDescription corresponding to the relative location from the lessonID, if such a LessonDescription exists in the course.  Otherwise, an empty LessonDescription.</returns>
        protected Talmezo.Persistence.LessonDescription GetValidDescription(Talmezo.Persistence.CourseDescription course, string lessonID, string relativeLocation)
        {
            // RelativeLocations values are compared as strings; any value other than Current goes
            // through the course map lookup.
            if (relativeLocation == Talmezo.Persistence.RelativeLocations.Current)
            {
                try
                {
                    // A failed lookup or a null result both give a placeholder built from lessonID
                    // instead of null.
                    Talmezo.Persistence.LessonDescription lesson = course.LessonDescriptions[lessonID];
                    if (lesson == null)
                    {
                        lesson = new Talmezo.Persistence.LessonDescription(lessonID, lessonID, lessonID, Talmezo.Persistence.LessonTypes.Unknown, "");
                    }
                    return lesson;
                }
                catch
                {
                    return new Talmezo.Persistence.LessonDescription(lessonID, lessonID, lessonID, Talmezo.Persistence.LessonTypes.Unknown, "");
                }
            }
            else
            {
                try
                {
                    // The course map turns lessonID into the ID of the requested relative, such as
                    // the parent or top ancestor, and that ID is then looked up among the
                    // descriptions.
                    Talmezo.Persistence.LessonDescription lesson = course.LessonDescriptions[course.Map.RelativeOf(lessonID, relativeLocation)];
                    if (lesson == null)
                    {
                        // A missing relative gives a description whose text values are all empty,
                        // so its tokens expand to nothing.
                        lesson = new Talmezo.Persistence.LessonDescription("", "", "", Talmezo.Persistence.LessonTypes.Unknown, "");
                    }
                    return lesson;
                }
                catch
                {
                    return new Talmezo.Persistence.LessonDescription("", "", "", Talmezo.Persistence.LessonTypes.Unknown, "");
                }
            }
        }

        protected string GetNonRecursiveStringToken(string source, string token)
        {
            // Strips the value's own token before expanding, so a value that names itself cannot
            // keep its token. DetokenizeString's null guard does not apply here, because the
            // replacement runs first.
            source = source.ReplaceIgnoreCase(token, "");
            return DetokenizeString(source);
        }

        protected string GetNonRecursivePathToken(string source, string token)
        {
            // Path form of the above, used for directory-style settings.
            source = source.ReplaceIgnoreCase(token, "");
            return DetokenizePath(source);
        }

        protected string GetNonRecursiveFilenameToken(string source, string token)
        {
            // File-name form of the above, used for the lesson and zip file names.
            source = source.ReplaceIgnoreCase(token, "");
            return DetokenizeFilename(source);
        }

        protected string RemoveCircularReference(string primaryItem, string primaryToken, string secondaryItem, string secondaryToken)
        {
            // Acts only when each value contains the other's token, and then changes only the
            // primary value. A one-way reference is left for expansion to resolve.
            if (primaryItem.ContainsIgnoreCase(secondaryToken) && secondaryItem.ContainsIgnoreCase(primaryToken))
            {
                // Removes every occurrence of the secondary token, with no replacement text.
                return primaryItem.ReplaceIgnoreCase(secondaryToken, "");
            }
            return primaryItem;
        }

        /// <summary>
        /// Produce a safer filename worthy version of a string.
        /// WARNING: filenames may not be safe for folder names.
        /// </summary>
        /// <param name="filename">The filename to filter</param>
        /// <returns>A safe reworking of the filename argument, if possible</returns>
        protected string SafeFilename(string filename)
        {
            return SafeFilename(filename, "");
        }

        /// <summary>
        /// Produce a safer filename worthy version of a string.
        /// WARNING: filenames may not be safe for folder names.
        /// </summary>
        /// <param name="filename">The filename to filter</param>
        /// <param name="substitutionChar">Character replacement for illegal filename characters.</param>
        /// <returns>A safe reworking of the filename argument, if possible</returns>
        protected string SafeFilename(string filename, string substitutionChar)
        {
            // Each path separator and wildcard character is replaced by substitutionChar. With ""
            // they are removed, so "a/b:c" becomes "abc"; with "_" it becomes "a_b_c".
            filename = filename.Replace("\\", substitutionChar);
            filename = filename.Replace("/", substitutionChar);
            filename = filename.Replace(":", substitutionChar);
            filename = filename.Replace("*", substitutionChar);
            filename = filename.Replace("?", substitutionChar);
            filename = filename.Replace("<", substitutionChar);
            filename = filename.Replace(">", substitutionChar);
            filename = filename.Replace("|", substitutionChar);
            filename = filename.Replace("\"", substitutionChar);
            // Only trailing whitespace is trimmed; leading spaces are kept.
            filename = filename.TrimEnd();

            return filename;
        }

        /// <summary>
        /// Produce a safer pathname worthy version of a string
        /// </summary>
        /// <param name="pathname">The Path of the File</param>
        /// <returns>A safe reworking of the path name argument, if possible</returns>
        protected string SafePathname(string pathname)
        {
            // Splits off a root that must not be cleaned, because SafePartialPathname would drop
            // its colon or its leading separators.
            string root = "";
            // A leading double backslash is treated as a network (UNC) path; the prefix is kept
            // and the rest is cleaned.
            if (pathname.IndexOf(@"\\") == 0) // UNC Path
            {
                root = @"\\"; //UNC VERbatim start-point
                pathname = pathname.Substring(2);
            }
            else if (pathname.IndexOf(@":\") == 1) // Local, fully qualified
            {
                // A drive letter followed by ":\" keeps its first three characters, for example
                // "C:\".
                root = pathname.Substring(0, 3);
                pathname = pathname.Substring(3);
            }
            else if (pathname.IndexOf(@"\") == 0) // Local from current location
            {
                // A single leading backslash becomes a path relative to ".", so "\img" results in
                // ".\img".
                root = ".";
                pathname = pathname.Substring(1);
            }
            else if (pathname.IndexOf(System.IO.Path.DirectorySeparatorChar) == 0) // Local, fully qualified (not Windows)
            {
                // Covers platforms whose separator is not a backslash; on Windows the branch above
                // already handles a leading backslash.
                root = System.IO.Path.DirectorySeparatorChar.ToString();
                pathname = pathname.Substring(1);
            }
            pathname = SafePartialPathname(pathname);
            // Joins the kept root and the cleaned remainder. An empty root leaves the remainder
            // unchanged.
            pathname = System.IO.Path.Combine(root, pathname);

            string separator = System.IO.Path.DirectorySeparatorChar.ToString();
            // Removes spaces before separators, one per pass, until none are left: "C:\My Course
            // \data" becomes "C:\My Course\data".
            while (pathname.IndexOf(" " + separator) > -1)
            {
                pathname = pathname.Replace(" " + separator, separator);
            }
            // Trims trailing whitespace after the loop, so a path that ends in spaces is also
            // shortened.
            return pathname.TrimEnd();
        }

        /// <summary>
        /// Produce a safer pathname worthy version of a string
        /// </summary>
        /// <param name="pathname">The Path of the File - only valid with relative paths</param>
        /// <returns>A safe reworking of the path name argument, if possible</returns>
        protected string SafePartialPathname(string pathname)
        {
            string separator = System.IO.Path.DirectorySeparatorChar.ToString();
            // Both slash styles are changed to the platform separator before the forbidden
            // characters are stripped.
            pathname = pathname.Replace("/", @"\").Replace(@"\", separator); // Another format.
            // Colons are removed completely, which is why SafePathname keeps a drive root aside
            // before it calls this method.
            pathname = pathname.Replace(":", "");
            pathname = pathname.Replace("*", "");
            pathname = pathname.Replace("?", "");
            pathname = pathname.Replace("<", "");
            pathname = pathname.Replace(">", "");
            pathname = pathname.Replace("|", "");
            pathname = pathname.Replace("\"", "");

            // Leading separators are removed so the result stays relative; "\\a" becomes "a".
            while (pathname.IndexOf(separator) == 0) // Remove leading '\' combos.
            {
                pathname = pathname.Substring(1);
            }
            // Repeated separators shrink to one, so "a\\\b" becomes "a\b".
            while (pathname.Contains(separator + separator))
            {
                pathname = pathname.Replace(separator + separator, separator);
            }
            return pathname;
        }

        protected string WebifyPath(string relativePath)
        {
            // Turns backslashes into slashes, URL-escapes the string and then also escapes ', +
            // and $, which that escaping leaves alone: "media\my file+1.png" becomes
            // "media/my%20file%2B1.png".
            return System.Uri.EscapeUriString(relativePath.Replace(@"\", "/")).Replace("'", "%27").Replace("+", "%2B").Replace("$", "%24");
        }
    }
}
