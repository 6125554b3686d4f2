/*
 * Prunes a lesson's persisted data according to LessonOptimizeFlags bits: it drops empty maps,
 * storyboards that no map contains, storyboard and child properties the storyboard's type does not
 * use, blank values, and modification and export stamps. The flags come from the project's
 * "Export" settings, or from the static DefaultFlags when the project stores none. Command and
 * sequencer storyboards are checked against field definitions held in the project properties under
 * "sbTypeSpecific". Every other known storyboard type is checked against the fixed name lists in
 * this class. The lesson is changed in place, and storyboard optimization runs before blank
 * removal because some of its checks read values that blank removal would delete.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Talmezo.Persistence;

namespace Talmezo.Components
{
	/// <summary>
	/// All members are static, so the only state shared between calls is DefaultFlags.
	/// </summary>
	internal class Optimizer
	{
		#region General Methods
		
		/// <summary>
		/// Fallback used by GetLessonOptimizeFlags when the project has no "LessonOptimizeFlags"
		/// value; being static, one assignment affects every later caller.
		/// </summary>
		public static LessonOptimizeFlags DefaultFlags { get; set; }
		
		/// <summary>
		/// Reads the flags as an int from the project's "Export" sub-collection and casts it back.
		/// A null projectProps, or one without "Export", is replaced by an empty collection, so
		/// GetInt falls back to DefaultFlags converted with Convert.ToInt32.
		/// </summary>
		public static LessonOptimizeFlags GetLessonOptimizeFlags(PersistedPropertiesCollection projectProps)
		{
			if(projectProps == null)
			{
				projectProps = new PersistedPropertiesCollection("properties");
			}
			// get it from the project
			return (LessonOptimizeFlags)projectProps
				.GetPPC("Export",
					new PersistedPropertiesCollection("properties"))
				.GetInt("LessonOptimizeFlags", Convert.ToInt32(Optimizer.DefaultFlags));
		}
		
		#endregion
		#region Lesson Methods

		/// <summary>
		/// Convenience overload that resolves the flags from the project settings before running
		/// the full optimization.
		/// </summary>
		public static void OptimizeLesson(Lesson lesson, PersistedPropertiesCollection projectProps)
		{
			OptimizeLesson(lesson, GetLessonOptimizeFlags(projectProps), projectProps);
		}
		
		public static void OptimizeLesson(Lesson lesson, LessonOptimizeFlags flags,
		                                  PersistedPropertiesCollection projectProps)
		{
			// With no lesson or no flags set there is nothing to do, so the lesson is returned
			// untouched.
			if(lesson == null || flags == LessonOptimizeFlags.None)
			{
				return;
			}
			
			// find and remove any empty maps
			if((flags & LessonOptimizeFlags.RemoveEmptyMaps) != 0)
			{
				// The loop runs over Clone(false) rather than lesson.Maps itself, because the body
				// removes maps from lesson.Maps by name.
				foreach(LessonMap map in lesson.Maps.Clone(false))
				{
					if(map.Length == 0)
					{
						lesson.Maps.Remove(map.Name);
					}
				}
			}
			
			// find and remove any orphaned storyboards (those not in a map)
			if((flags & LessonOptimizeFlags.RemoveOrphanedStoryboards) != 0)
			{
				// A storyboard is orphaned when isMappedStoryboard finds no map that contains it;
				// the loop again walks a clone because matches are removed from lesson.Storyboards
				// by SBID.
				foreach(Storyboard sb in lesson.Storyboards.Clone(false))
				{
					if(! isMappedStoryboard(lesson, sb))
					{
						lesson.Storyboards.Remove(sb.SBID);
					}
				}
			}

			// optimize each storyboard in the lesson
			// call this before removing blank props since it checks for some of them
			if((flags & LessonOptimizeFlags.OptimizeStoryboards) != 0)
			{
				// Command children under each storyboard's "Commands" property are pruned first,
				// against the project's general "storyboardcommands" definitions, before each
				// storyboard's own properties are pruned.
				optimizeStoryboardCommands(lesson, projectProps);
				foreach(Storyboard sb in lesson.Storyboards)
				{
					OptimizeStoryboard(sb, projectProps);
				}
			}

			// remove blank properties
			if((flags & LessonOptimizeFlags.RemoveBlankProps) != 0)
			{
				// Blank removal covers the storyboard's own properties and each of its children; a
				// child element is passed to removeBlankProperties as a property collection.
				foreach(Storyboard sb in lesson.Storyboards)
				{
					removeBlankProperties(sb.Properties);
					for(int i = 0; i < sb.Children.Count; i++)
					{
						removeBlankProperties(sb.Children[i]);
					}
				}
			}
			
			// remove last modified properties
			if((flags & LessonOptimizeFlags.RemoveLastModified) != 0)
			{
				// Only the lesson-level stamp properties listed below are removed; any other
				// lesson properties stay.
				PersistedPropertiesCollection props = lesson.Properties;
				props.Remove("ModifiedDate");
				props.Remove("ModifiedBy");
				props.Remove("ExportedDate");
				props.Remove("ExportedBy");
				props.Remove("PackagedDate");
				props.Remove("PackagedBy");
				props.Remove("ImportedDate");
				props.Remove("ImportedBy");
				
				// "LastModified" is on the general list that OptimizeStoryboard keeps, so this
				// flag is the only step here that strips it from storyboards.
				foreach(Storyboard sb in lesson.Storyboards)
				{
					sb.Properties.Remove("LastModified");
				}
			}
		}
		
		#endregion
		#region Storyboard Methods
		
		public static void OptimizeStoryboard(Storyboard sb, PersistedPropertiesCollection projectProps)
		{
			// The type is matched in lower case, and both the spaced and the joined spelling of
			// each sequencer type are accepted. Command and sequencer storyboards are checked
			// against project definitions and return at once, so the whitelist pass below never
			// sees them.
			switch(sb.SBType.ToLower())
			{
				case "command":
					optimizeCommandStoryboard(sb, projectProps);
					return;
				case "time sequencer":
				case "timesequencer":
				case "audio sequencer":
				case "audiosequencer":
				case "command sequencer":
				case "commandsequencer":
					optimizeSequencerStoryboard(sb, projectProps);
					return;
			}

			// If it's not a command storyboard, we can do this quickly and generically
			if(! canOptimizeStoryboard(sb))
				return;
			
			// The names are copied into a list first so the loop below can remove entries from
			// sb.Properties without enumerating the collection it is changing.
			List<string> storedProps = new List<string>();
			foreach(string propName in sb.Properties.PropertyNames)
			{
				storedProps.Add(propName);
			}

			foreach(string propName in storedProps)
			{
				bool remove = true;
				
				// properties that every standard SB type uses
				if(isGeneralSBProperty(propName))
				{
					remove = false;
				}
				
				// remove any properties that aren't used by this SB type
				if(isSBTypeSpecificProperty(sb.SBType, propName))
				{
					remove = false;
				}
				
				if(remove)
				{
					sb.Properties.Remove(propName);
				}
			}

			// Runs after the whitelist pass because the general list keeps every remediation
			// property, and only cleanupRemediation decides, by storyboard type and remediation
			// settings, which of them are really used.
			cleanupRemediation(sb);
			
			// standard SB with possible children collection
			switch(sb.SBType.ToLower())
			{
				case "canvas":
					// Children are walked from the last index down because each cleanup call may
					// remove the current child. With three children, removing index 2 leaves
					// indices 0 and 1 still pointing at the same, not yet visited, elements.
					for(int i = sb.Children.Count - 1; i >= 0; i--)
					{
						cleanupCanvasElement(sb, sb.Children[i]);
					}
					break;
				case "flashvideo":
					for(int i = sb.Children.Count - 1; i >= 0; i--)
					{
						cleanupVideoStep(sb, sb.Children[i]);
					}
					break;
				case "menu":
					for(int i = sb.Children.Count - 1; i >= 0; i--)
					{
						cleanupMenuItem(sb, sb.Children[i]);
					}
					break;
				case "":
				case "title":
				case "summary":
				case "richtext":
				case "flashobject":
				case "placeholder":
				case "container":
				case "simulation":
				case "multiple-choice text":
				case "multiple-choice graphics":
				case "matching text to text":
				case "matching text to graphics":
					// These types have no child cleanup of their own, so any children they carry
					// are discarded wholesale.
					sb.Children.Clear();
					break;
			}
		}
		
		/// <summary>
		/// Linear scan over all maps that stops at the first map containing the storyboard; a
		/// lesson with no maps makes every storyboard unmapped.
		/// </summary>
		protected static bool isMappedStoryboard(Lesson lesson, Storyboard sb)
		{
			foreach(LessonMap map in lesson.Maps)
			{
				if(map.Contains(sb))
				{
					return true;
				}
			}
			
			return false;
		}
		
		/// <summary>
		/// Removes blank values and recurses into nested collections. A value counts as blank when
		/// it is an asset with an empty Filename, a location whose StartPoint and EndPoint are both
		/// empty, or an empty string. Nested property collections and child element collections are
		/// cleaned recursively but are never removed themselves, even if they end up empty. Values
		/// of any other type, such as booleans or numbers, are always kept.
		/// </summary>
		protected static void removeBlankProperties(PersistedPropertiesCollection props)
		{
			if(props == null)
			{
				return;
			}
			
			// Keys are copied first because the loop removes entries from props while it walks
			// them.
			List<string> keys = new List<string>();
			foreach(string key in props.PropertyNames)
			{
				keys.Add(key);
			}
			
			// determine how to test this property for blankness; remove it if it's blank
			foreach(string key in keys)
			{
				// Each branch reads the value with a typed getter and a blank default, so the type
				// test decides which notion of "blank" applies to the key.
				if(props.GetValue(key, null) is AssetData)
				{
					if(props.GetAsset(key, new AssetData("", "", "")).Filename == "")
					{
						props.Remove(key);
					}
				}
				else if(props.GetValue(key, null) is LocationData)
				{
					if(props.GetLocation(key, new LocationData("", "", "")).StartPoint == "" &
					   props.GetLocation(key, new LocationData("", "", "")).EndPoint == "")
					{
						props.Remove(key);
					}
				}
				else if(props.GetValue(key, null) is string)
				{
					if(props.GetString(key, "") == "")
					{
						props.Remove(key);
					}
				}
				// PPCs can be either blank-tested now and removed,
				// or checked later to see if they are empty (post load state)
				else if(props.GetValue(key, null) is PersistedPropertiesCollection)
				{
					removeBlankProperties(props.GetPPC(key, new PersistedPropertiesCollection("properties")));
				}
				// CECs can be either blank-tested now and removed,
				// or checked later to see if they are empty (post load state)
				else if(props.GetValue(key, null) is ChildElementCollection)
				{
					foreach(ChildElement ce in props.GetCEC(key, new ChildElementCollection("children")))
					{
						removeBlankProperties(ce);
					}
				}
			}
		}
		
		/// <summary>
		/// Gatekeeper for the generic whitelist pass. Types with custom optimizations, the empty
		/// type and any unknown type all return false, so only the listed standard types are ever
		/// pruned against the fixed lists.
		/// </summary>
		protected static bool canOptimizeStoryboard(Storyboard sb)
		{
			if(sb == null)
				return false;
			
			switch(sb.SBType.ToLower())
			{
					// these types use custom optimizations - no general optimizations possible
				case "command":
				case "time sequencer":
				case "timesequencer":
				case "audio sequencer":
				case "audiosequencer":
				case "command sequencer":
				case "commandsequencer":
					return false;
					
					// these types use no child SBs/children, so they are the only types we can optimize
				case "title":
				case "summary":
				case "richtext":
				case "canvas":
				case "flashvideo":
				case "flashobject":
				case "placeholder":
				case "menu":
				case "container":
				case "simulation":
				case "multiple-choice text":
				case "multiple-choice graphics":
				case "matching text to text":
				case "matching text to graphics":
					return true;
					
				default:
					return false;
			}
		}
		
		/// <summary>
		/// Names are compared in lower case, so "NarrationText" and "narrationtext" are treated
		/// alike. These properties are kept on every standard storyboard and, when requested, on
		/// command and sequencer storyboards too.
		/// </summary>
		protected static bool isGeneralSBProperty(string propertyName)
		{
			bool isType = true;
			
			switch(propertyName.ToLower())
			{
					// General properties
				case "references":
				case "productionnotes":
				case "completewhen":
				case "autoadvancewhen":
				case "ispracticequestion":
				case "studenttext":
				case "studentdirections":
				case "narrationfile":
				case "narrationtext":
				case "backbuttonenabled":
				case "nextbuttonenabled":
				case "remediationtype":
				case "remediationrange":
				case "remedmessagecorrect":
				case "remedmessagecorrectincomplete":
				case "remedmessagesomecorrect":
				case "remedmessageincorrect":
				case "remednarrationcorrect":
				case "remednarrationcorrectincomplete":
				case "remednarrationsomecorrect":
				case "remednarrationincorrect":
				case "commands":
				case "lastmodified":
				case "configuration":
				case "additionalaudio":
				case "objectiveid":
				case "secondarytext":
				case "user1":
				case "alternatedirections":
					break;
					
				default:
					isType = false;
					break;
			}
			
			return isType;
		}
		
		/// <summary>
		/// Returns whether the named property belongs to the given storyboard type; both strings
		/// are compared in lower case. isType starts true, so the sequencer and command types, and
		/// any type not listed, accept every name. "container" and the empty type accept none,
		/// which leaves them with only the general properties.
		/// </summary>
		protected static bool isSBTypeSpecificProperty(string sbType, string propertyName)
		{
			bool isType = true;
			
			switch(sbType.ToLower())
			{
					// Title
				case "title":
					switch(propertyName.ToLower())
					{
						case "titletext":
						case "additionaltext":
							break;
							
						default:
							isType = false;
							break;
					}
					break;
					
					// Summary
				case "summary":
					switch(propertyName.ToLower())
					{
						case "summarytext":
							break;
							
						default:
							isType = false;
							break;
					}
					break;
					
					// RichText
				case "richtext":
					switch(propertyName.ToLower())
					{
						case "background":
						case "backgroundalpha":
						case "rtftext":
							break;
							
						default:
							isType = false;
							break;
					}
					break;
					
				// Canvas
				case "canvas":
					switch(propertyName.ToLower())
					{
						case "background":
							break;
							
						default:
							isType = false;
							break;
					}
					break;
					
				// Flash Video
				case "flashvideo":
					switch(propertyName.ToLower())
					{
						case "video":
						case "loop":
						case "autoplay":
						case "stepped":
						case "alternatecontroller":
							break;
							
						default:
							isType = false;
							break;
					}
					break;
					
				// Flash Object
				case "flashobject":
					switch(propertyName.ToLower())
					{
						case "flashobject":
						case "background":
						case "configurationfile":
						case "initialcommand":
						case "objectdata":
							break;
							
						default:
							isType = false;
							break;
					}
					break;
					
				// Placeholder
				case "placeholder":
					switch(propertyName.ToLower())
					{
						case "placeholdertype":
						case "placeholderdata":
						case "asset":
							break;
							
						default:
							isType = false;
							break;
					}
					break;
					
				// Menu
				case "menu":
					switch(propertyName.ToLower())
					{
						case "background":
						case "backgroundalpha":
							break;
							
						default:
							isType = false;
							break;
					}
					break;
					
				// Container
				case "container":
				case "":
					isType = false;
					break;
					
					// Simulation
				case "simulation":
					switch(propertyName.ToLower())
					{
						case "simulationtype":
						case "simulationfile":
						case "initialsequence":
						case "isquestion":
						case "ispracticequestion":
						case "snapshot":
						case "finalsequence":
						case "rules":
						case "graphic":
						case "asset":
							break;
							
						default:
							isType = false;
							break;
					}
					break;
					
					// Audio Sequencer
				case "audio sequencer":
				case "audiosequencer":
				// Time Sequencer
				case "time sequencer":
				case "timesequencer":
				// Command Sequencer
				case "command sequencer":
				case "commandsequencer":
				// Command
				case "command":
					break;
					
					// Multiple-Choice
				case "multiple-choice text":
				case "multiple-choice graphics":
					switch(propertyName.ToLower())
					{
						case "question":
						case "graphic":
						case "asset":
						case "answer":
						case "distractor1":
						case "distractor2":
						case "distractor3":
						case "remedmessagecorrect":
						case "remedmessageincorrect1":
						case "remedmessageincorrect2":
						case "remedmessageincorrect3":
						case "remednarrationcorrect":
						case "remednarrationincorrect1":
						case "remednarrationincorrect2":
						case "remednarrationincorrect3":
							break;
							
						default:
							isType = false;
							break;
					}
					break;
					
					// Matching
				case "matching text to text":
				case "matching text to graphics":
					switch(propertyName.ToLower())
					{
						case "directions":
						case "question1":
						case "question2":
						case "question3":
						case "question4":
						case "question5":
						case "graphic":
						case "asset":
						case "answer1":
						case "answer2":
						case "answer3":
						case "answer4":
						case "answer5":
						case "distractor":
							break;
							
						default:
							isType = false;
							break;
					}
					break;
			}
			
			return isType;
		}
		
		/// <summary>
		/// Deletes remediation properties that the storyboard's type or remediation settings do not
		/// use. Non-question types lose every remediation property, including IsPracticeQuestion.
		/// Simulation keeps IsPracticeQuestion but loses the rest. Multiple-choice and matching
		/// storyboards are pruned according to the tokens in their RemediationType string.
		/// </summary>
		protected static void cleanupRemediation(Storyboard sb)
		{
			switch(sb.SBType.ToLower())
			{
					// Title
				case "":
				case "title":
				case "summary":
				case "richtext":
				case "canvas":
				case "flashvideo":
				case "flashobject":
				case "placeholder":
				case "menu":
				case "container":
					sb.Properties.Remove("IsPracticeQuestion");
					sb.Properties.Remove("RemediationType");
					sb.Properties.Remove("RemediationRange");
					sb.Properties.Remove("RemedMessageCorrect");
					sb.Properties.Remove("RemedMessageCorrectIncomplete");
					sb.Properties.Remove("RemedMessageSomeCorrect");
					sb.Properties.Remove("RemedMessageIncorrect");
					sb.Properties.Remove("RemedMessageIncorrect1");
					sb.Properties.Remove("RemedMessageIncorrect2");
					sb.Properties.Remove("RemedMessageIncorrect3");
					sb.Properties.Remove("RemedNarrationCorrect");
					sb.Properties.Remove("RemedNarrationCorrectIncomplete");
					sb.Properties.Remove("RemedNarrationSomeCorrect");
					sb.Properties.Remove("RemedNarrationIncorrect");
					sb.Properties.Remove("RemedNarrationIncorrect1");
					sb.Properties.Remove("RemedNarrationIncorrect2");
					sb.Properties.Remove("RemedNarrationIncorrect3");
					break;
					
					// Simulation
				case "simulation":
					sb.Properties.Remove("RemediationType");
					sb.Properties.Remove("RemediationRange");
					sb.Properties.Remove("RemedMessageCorrect");
					sb.Properties.Remove("RemedMessageCorrectIncomplete");
					sb.Properties.Remove("RemedMessageSomeCorrect");
					sb.Properties.Remove("RemedMessageIncorrect");
					sb.Properties.Remove("RemedMessageIncorrect1");
					sb.Properties.Remove("RemedMessageIncorrect2");
					sb.Properties.Remove("RemedMessageIncorrect3");
					sb.Properties.Remove("RemedNarrationCorrect");
					sb.Properties.Remove("RemedNarrationCorrectIncomplete");
					sb.Properties.Remove("RemedNarrationSomeCorrect");
					sb.Properties.Remove("RemedNarrationIncorrect");
					sb.Properties.Remove("RemedNarrationIncorrect1");
					sb.Properties.Remove("RemedNarrationIncorrect2");
					sb.Properties.Remove("RemedNarrationIncorrect3");
					break;
					
					// Multiple-Choice and Matching
				case "multiple-choice text":
				case "multiple-choice graphics":
				case "matching text to text":
				case "matching text to graphics":
					// RemediationType is read in lower case and treated as a list of tokens that
					// each end with a semicolon, such as "custom messages;".
					string remediationType = sb.Properties.GetString("RemediationType", "").ToLower();

					switch(sb.SBType.ToLower())
					{
						case "multiple-choice text":
						case "multiple-choice graphics":
							// Multiple-choice does not use extended messages, so that token is
							// rewritten to "custom messages;" and the extended-only texts are
							// dropped. For example, "Extended Messages;Storyboard Range;" is
							// stored back as "custom messages;storyboard range;", in lower case.
							if (remediationType.ToLower().Contains("extended messages;"))
							{
								remediationType = remediationType.Replace("extended messages;", "custom messages;");
								sb.Properties.SetString("RemediationType", remediationType, EncodingTypes.None);
								sb.Properties.Remove("RemedMessageCorrectIncomplete");
								sb.Properties.Remove("RemedMessageSomeCorrect");
								sb.Properties.Remove("RemedNarrationCorrectIncomplete");
								sb.Properties.Remove("RemedNarrationSomeCorrect");
							}
							break;
						case "matching text to text":
						case "matching text to graphics":
							// Matching does not use per-response messages, so the token is
							// stripped from the string and the numbered incorrect texts are
							// dropped; "per-response messages;custom messages;" becomes "custom
							// messages;".
							if (remediationType.ToLower().Contains("per-response messages;"))
							{
								remediationType = remediationType.Replace("per-response messages;", "");
								sb.Properties.SetString("RemediationType", remediationType, EncodingTypes.None);
								sb.Properties.Remove("RemedMessageIncorrect1");
								sb.Properties.Remove("RemedMessageIncorrect2");
								sb.Properties.Remove("RemedMessageIncorrect3");
								sb.Properties.Remove("RemedNarrationIncorrect1");
								sb.Properties.Remove("RemedNarrationIncorrect2");
								sb.Properties.Remove("RemedNarrationIncorrect3");
							}
							break;
					}
					// The checks are nested because each message level uses a wider set of texts.
					// Without extended messages the partial-credit texts go; without custom
					// messages as well, the general incorrect texts go; and without per-response
					// messages too, even the correct texts are removed.
					if (!remediationType.ToLower().Contains("extended messages;"))
					{
						sb.Properties.Remove("RemedMessageCorrectIncomplete");
						sb.Properties.Remove("RemedMessageSomeCorrect");
						sb.Properties.Remove("RemedNarrationCorrectIncomplete");
						sb.Properties.Remove("RemedNarrationSomeCorrect");
						if (!remediationType.Contains("custom messages;"))
						{
							sb.Properties.Remove("RemedMessageIncorrect");
							sb.Properties.Remove("RemedNarrationIncorrect");
							if (!remediationType.Contains("per-response messages;"))
							{
								sb.Properties.Remove("RemedMessageCorrect");
								sb.Properties.Remove("RemedNarrationCorrect");
							}
						}
					}
					if (!remediationType.ToLower().Contains("per-response messages;"))
					{
						sb.Properties.Remove("RemedMessageIncorrect1");
						sb.Properties.Remove("RemedMessageIncorrect2");
						sb.Properties.Remove("RemedMessageIncorrect3");
						sb.Properties.Remove("RemedNarrationIncorrect1");
						sb.Properties.Remove("RemedNarrationIncorrect2");
						sb.Properties.Remove("RemedNarrationIncorrect3");
					}
					// The range is only meaningful when the remediation is limited to a storyboard
					// range.
					if (! remediationType.Contains("storyboard range;"))
					{
						sb.Properties.Remove("RemediationRange");
					}
					break;
			}
		}
		
		/// <summary>
		/// Keeps only the step text, directions, notes, narration and tags of a video step. A step
		/// left with no properties is removed from the storyboard; otherwise its element type is
		/// set to "videoStep". The caller walks children backwards so this removal is safe.
		/// </summary>
		protected static void cleanupVideoStep(Storyboard sb, ChildElement ce)
		{
			List<string> childProps = new List<string>();
			foreach(string propName in ce.PropertyNames)
			{
				childProps.Add(propName);
			}

			foreach(string propName in childProps)
			{
				switch(propName.ToLower())
				{
					case "steptext":
					case "stepdirections":
					case "stepnotes":
					case "stepnarration":
					case "tags":
						break;
						
					default:
						ce.Remove(propName);
						break;
				}
			}
			
			if(ce.Length == 0)
			{
				sb.Children.Remove(ce);
			}
			else
			{
				ce.ElementType = "videoStep";
			}
		}
		
		/// <summary>
		/// Keeps only a menu item's title and destination, removes the item if nothing is left, and
		/// otherwise sets its element type to "menuItem".
		/// </summary>
		protected static void cleanupMenuItem(Storyboard sb, ChildElement ce)
		{
			List<string> childProps = new List<string>();
			foreach(string propName in ce.PropertyNames)
			{
				childProps.Add(propName);
			}

			foreach(string propName in childProps)
			{
				switch(propName.ToLower())
				{
					case "itemtitle":
					case "destination":
						break;
						
					default:
						ce.Remove(propName);
						break;
				}
			}
			
			if(ce.Length == 0)
			{
				sb.Children.Remove(ce);
			}
			else
			{
				ce.ElementType = "menuItem";
			}
		}
		
		/// <summary>
		/// Removes properties that belong to step and menu children, to the other display types,
		/// and to actions other than the element's own. An element left empty is removed from the
		/// storyboard; otherwise its type is set to "canvasElement".
		/// </summary>
		protected static void cleanupCanvasElement(Storyboard sb, ChildElement ce)
		{
			// general props
			ce.Remove("StepText");
			ce.Remove("StepDirections");
			ce.Remove("StepNotes");
			ce.Remove("StepNarration");
			ce.Remove("ItemTitle");
			
			// type-specific props
			switch(ce.GetString("DisplayType", "").ToLower())
			{
				case "shape":
					if(! ce.GetBoolean("UseCustomColor", false))
					{
						ce.Remove("UseCustomColor");
						ce.Remove("CustomColor");
					}

					if(! ce.GetBoolean("UseCustomWidth", false))
					{
						ce.Remove("UseCustomWidth");
						ce.Remove("CustomWidth");
					}

					ce.Remove("UseCustomFont");
					ce.Remove("CustomFont");
					ce.Remove("Text");
					ce.Remove("AutosizeGraphic");
					ce.Remove("Graphic");
					break;
					
				case "text":
					if(! ce.GetBoolean("UseCustomColor", false))
					{
						ce.Remove("UseCustomColor");
						ce.Remove("CustomColor");
					}

					if(! ce.GetBoolean("UseCustomFont", false))
					{
						ce.Remove("UseCustomFont");
						ce.Remove("CustomFont");
					}

					if(ce.GetString("Text", "") == "")
					{
						ce.Remove("Text");
					}

					ce.Remove("UseCustomWidth");
					ce.Remove("CustomWidth");
					ce.Remove("ShapeType");
					ce.Remove("AutosizeGraphic");
					ce.Remove("Graphic");
					break;
					
				case "graphic":
					if(ce.GetAsset("Graphic", new AssetData("", "", "")).Filename == "")
					{
						ce.Remove("Graphic");
					}

					if(! ce.GetBoolean("AutosizeGraphic", false))
					{
						ce.Remove("AutosizeGraphic");
					}

					ce.Remove("UseCustomColor");
					ce.Remove("CustomColor");
					ce.Remove("UseCustomFont");
					ce.Remove("CustomFont");
					ce.Remove("UseCustomWidth");
					ce.Remove("CustomWidth");
					ce.Remove("ShapeType");
					ce.Remove("Text");
					break;
					
				case "":
					ce.Remove("UseCustomColor");
					ce.Remove("CustomColor");
					ce.Remove("UseCustomFont");
					ce.Remove("CustomFont");
					ce.Remove("UseCustomWidth");
					ce.Remove("CustomWidth");
					ce.Remove("ShapeType");
					ce.Remove("Text");
					ce.Remove("AutosizeGraphic");
					ce.Remove("Graphic");
					break;
			}
			
			// action-specific props
			if(ce.GetString("actionType", "").ToLower() != "jump")
			{
				ce.Remove("Destination");
			}

			if(ce.GetString("actionType", "").ToLower() != "popuptext")
			{
				ce.Remove("PopupText");
			}
			
			if(ce.GetString("actionType", "").ToLower() != "popupgraphic")
			{
				ce.Remove("PopupGraphic");
			}

			if(ce.GetString("actionType", "").ToLower() != "playsound")
			{
				ce.Remove("Sound");
			}

			if(ce.GetString("actionType", "").ToLower() != "hyperlink")
			{
				ce.Remove("Hyperlink");
			}

			if(ce.GetString("actionType", "").ToLower() != "command")
			{
				ce.Remove("Command");
			}

			if(ce.GetString("actionType", "").ToLower() != "displayrange")
			{
				ce.Remove("Range");
			}

			// finalize
			if(ce.Length == 0)
			{
				sb.Children.Remove(ce);
			}
			else
			{
				ce.ElementType = "canvasElement";
			}
		}
		
		#endregion
		#region Storyboard Optimization Methods
		
		/// <summary>
		/// Looks up the command definition named by the storyboard's "CommandType" in the project's
		/// "sbTypeSpecific/command" list. Without projectProps, a matching definition or a "Fields"
		/// collection, the storyboard is left unchanged. Otherwise any property not accepted as
		/// general, defined or reserved is removed.
		/// </summary>
		protected static void optimizeCommandStoryboard(Storyboard sb,
		                                                PersistedPropertiesCollection projectProps)
		{
			// check params
			if(sb == null || projectProps == null)
			{
				return;
			}
			
			// first get the project-level properties
			ChildElementCollection commands = getSBTypeSpecificProperties(projectProps, "command")
				.GetCEC("commands", new ChildElementCollection("children"));

			// then find the command in the properties definition
			string commandName = sb.Properties.GetString("CommandType", "");
			ChildElement commandDefinition = getCommandDefinition(commands, commandName);
			if(commandDefinition != null)
			{
				// next get the command def's field definitions and change all of the actual
				// properties on the command storyboard according to them
				ChildElementCollection commandFields = commandDefinition.GetCEC("Fields", null);
				if(commandFields != null)
				{
					removeUndefinedProperties(sb.Properties, commandFields,
					                          getReservedPropertyFields(sb, commandDefinition), true);
				}
			}
		}
		
		/// <summary>
		/// Chooses the project sub-collection for the sequencer kind, then prunes the storyboard's
		/// properties against its "fields" and its children against its "commands".
		/// </summary>
		protected static void optimizeSequencerStoryboard(Storyboard sb,
		                                                  PersistedPropertiesCollection projectProps)
		{
			// check params
			if(sb == null || projectProps == null)
			{
				return;
			}

			// get the sb type-specific properties
			string sbKey = "";
			switch(sb.SBType.ToLower())
			{
				case "audio sequencer":
				case "audiosequencer":
					sbKey = "audioSequencer";
					break;
					
				case "time sequencer":
				case "timesequencer":
					sbKey = "timeSequencer";
					break;
					
				case "command sequencer":
				case "commandsequencer":
					sbKey = "commandSequencer";
					break;
			}
			// For a type none of the cases match, sbKey stays empty and the lookup uses the empty
			// key.
			PersistedPropertiesCollection sbProps = getSBTypeSpecificProperties(projectProps, sbKey);
			
			// first optimize the properties
			ChildElementCollection fields = sbProps.GetCEC("fields", new ChildElementCollection("children"));
			removeUndefinedProperties(sb.Properties, fields, getReservedPropertyFields(sb, sbProps), true);
			
			// next optimize the children CEC
			ChildElementCollection commands = sbProps.GetCEC("commands", new ChildElementCollection("children"));
			removeUndefinedPropertiesFromCEC(sb.Children, commands, getReservedChildrenFields(sb, sbProps));
		}
		
		/// <summary>
		/// Prunes the command children in each storyboard's "Commands" collection against the
		/// project's general "storyboardcommands" definitions. Storyboards without that collection
		/// get null, which removeUndefinedPropertiesFromCEC ignores, and no reserved fields are
		/// supplied.
		/// </summary>
		protected static void optimizeStoryboardCommands(Lesson lesson,
		                                                 PersistedPropertiesCollection projectProps)
		{
			if(lesson == null)
			{
				return;
			}
			
			ChildElementCollection commands = getGeneralProperties(projectProps)
				.GetCEC("storyboardcommands", new ChildElementCollection("children"));
			
			foreach(Storyboard sb in lesson.Storyboards)
			{
				removeUndefinedPropertiesFromCEC(sb.Properties.GetCEC("Commands", null),
				                                 commands,
				                                 new ChildElementCollection("children"));
			}
		}
		
		#endregion
		#region Command Definition Methods
		
		/// <summary>
		/// These values are stored as the int "PropertyType" of a field definition. NotAvailable
		/// means no definition was found for the property; Unknown means a type was not given, and
		/// doesPropertyMatchType accepts any value for it.
		/// </summary>
		protected enum CommandFieldTypes : int
		{
			NotAvailable = -1,
			Unknown = 0,
			SingleLineTextSpellcheck = 1,
			SingleLineText = 2,
			MultilineTextSpellcheck = 3,
			MultilineText = 4,
			ListSingleSelect = 5,
			ListMultiselect = 6,
			Graphic = 7,
			Video = 8,
			Sound = 9,
			FlashFile = 10,
			GenericAsset = 11,
			BooleanValue = 12,
			Number = 13,
			OffsetXY = 14,
			Position = 15,
			Size = 16,
			Dimensions = 17,
			CoordinatePair = 18,
			Color = 19,
			Font = 20,
			StoryboardLocation = 21,
			StoryboardRange = 22,
			Spacing = 23,
			SectionBreak = 24,
			ElementInstructions = 25,
			Instructions = 26,
			SectionTitle = 27,
			LargeMultilineText = 28,
			LargeMultilineTextSpellcheck = 29,
		}
		
		/// <summary>
		/// A property survives when checkGeneralProps is set and the name is general, or when its
		/// value matches the type declared for it in fields or in reservedFields. If fields is
		/// null, getFieldType returns Unknown and every property is kept. For example, a field
		/// "Duration" of type Number keeps Duration = 5 but removes Duration = "5".
		/// </summary>
		protected static void removeUndefinedProperties(PersistedPropertiesCollection ppc,
		                                                ChildElementCollection fields,
		                                                ChildElementCollection reservedFields,
		                                                bool checkGeneralProps)
		{
			// get all the props on the SB
			List<string> properties = new List<string>();
			foreach(string propName in ppc.PropertyNames)
			{
				properties.Add(propName);
			}
			
			// iterate through the props to check
			// for each prop, check to see if it is in the field list, and that prop type is
			// correct
			bool remove = true;
			CommandFieldTypes type = CommandFieldTypes.NotAvailable;
			foreach(string propName in properties)
			{
				remove = true;
				
				// if this is a general SB prop, don't remove it
				if(checkGeneralProps && isGeneralSBProperty(propName))
				{
					remove = false;
				}
				
				type = getFieldType(fields, propName);
				if(doesPropertyMatchType(ppc, propName, type))
				{
					remove = false;
				}
				
				type = getFieldType(reservedFields, propName);
				if(doesPropertyMatchType(ppc, propName, type))
				{
					remove = false;
				}
				
				if(remove)
				{
					ppc.Remove(propName);
				}
			}
		}
		
		/// <summary>
		/// Only children whose ElementType is "command", in any case, are checked, each against the
		/// definition that matches the child's Name. Children without a matching definition, and
		/// the children themselves, are never removed; only their properties are pruned.
		/// </summary>
		protected static void removeUndefinedPropertiesFromCEC(ChildElementCollection cec,
		                                                       ChildElementCollection commands,
		                                                       ChildElementCollection reservedFields)
		{
			if(cec == null || commands == null)
			{
				return;
			}
			
			foreach(ChildElement child in cec)
			{
				if(child.ElementType.ToLower() == "Command".ToLower())
				{
					ChildElement commandDefinition = getCommandDefinition(commands, child.Name);
					if(commandDefinition != null)
					{
						ChildElementCollection commandFields = commandDefinition.GetCEC("Fields", null);
						// commandFields may be null here, in which case every property of the
						// child is kept.
						removeUndefinedProperties(child, commandFields, reservedFields, false);
					}
				}
			}
		}
		
		/// <summary>
		/// Decides whether a stored value fits the declared field type. Nested collections and
		/// dates fit any real type. Unrecognised value types also pass. Other values must fall in
		/// the field-type group listed for their value type.
		/// </summary>
		protected static bool doesPropertyMatchType(PersistedPropertiesCollection ppc,
		                                            string propertyName,
		                                            CommandFieldTypes fieldType)
		{
			// if the storyboard property exists and is of the correct type accoring to the field,
			// leave it in place (don't remove it from the ppc)
			// PPCs and CECs are fine, anything but NotAvailable
			// this handles reserved, general, and command-specific properties in one case
			if(fieldType == CommandFieldTypes.NotAvailable)
			{
				return false;
			}
			
			// no type defined; it can be anything
			if(fieldType == CommandFieldTypes.Unknown)
			{
				return true;
			}
			
			// the property has no value; always remove
			object value = ppc.GetValue(propertyName, null);
			if(value == null)
			{
				return false;
			}
			
			// next try reader-friendly types
			// children, date: always leave in place
			if(value is PersistedPropertiesCollection ||
			   value is ChildElementCollection ||
			   value is DateTime)
			{
				return true;
			}
			else if(value is AssetData)
			{
				// assets
				if(fieldType == CommandFieldTypes.Video ||
				   fieldType == CommandFieldTypes.Sound ||
				   fieldType == CommandFieldTypes.FlashFile ||
				   fieldType == CommandFieldTypes.GenericAsset ||
				   fieldType == CommandFieldTypes.Graphic)
				{
					return true;
				}
				else
				{
					return false;
				}
			}
			else if(value is bool)
			{
				return fieldType == CommandFieldTypes.BooleanValue;
			}
			else if(value is ColorData)
			{
				return fieldType == CommandFieldTypes.Color;
			}
			else if(value is int ||
				value is double ||
				value is float ||
			    value is uint)
			{
				return fieldType == CommandFieldTypes.Number;
			}
			else if(value is FontData)
			{
				return fieldType == CommandFieldTypes.Font;
			}
			else if(value is LocationData)
			{
				if(fieldType == CommandFieldTypes.StoryboardLocation ||
				   fieldType == CommandFieldTypes.StoryboardRange)
				{
					return true;
				}
				else
				{
					return false;
				}
			}
			else if(value is Rectangle)
			{
				if(fieldType == CommandFieldTypes.OffsetXY ||
				   fieldType == CommandFieldTypes.Position ||
				   fieldType == CommandFieldTypes.Size ||
				   fieldType == CommandFieldTypes.Dimensions ||
				   fieldType == CommandFieldTypes.CoordinatePair)
				{
					return true;
				}
				else
				{
					return false;
				}
			}
			else if(value is string)
			{
				// text
				if(fieldType == CommandFieldTypes.SingleLineTextSpellcheck ||
				   fieldType == CommandFieldTypes.SingleLineText ||
				   fieldType == CommandFieldTypes.MultilineTextSpellcheck ||
				   fieldType == CommandFieldTypes.MultilineText ||
				   fieldType == CommandFieldTypes.ListSingleSelect ||
				   fieldType == CommandFieldTypes.ListMultiselect ||
				   fieldType == CommandFieldTypes.LargeMultilineText ||
				   fieldType == CommandFieldTypes.LargeMultilineTextSpellcheck)
				{
					return true;
				}
				else
				{
					return false;
				}
			}
			else
			{
				return true;
			}
		}
		
		/// <summary>
		/// Returns the PropertyType of the first "FieldDefinition" child whose PropertyName equals
		/// the name, ignoring case. The ElementType itself must match exactly. A definition without
		/// PropertyType yields Unknown, a null collection yields Unknown, and no match yields
		/// NotAvailable.
		/// </summary>
		protected static CommandFieldTypes getFieldType(ChildElementCollection fields, string propertyName)
		{
			if(fields == null)
			{
				return CommandFieldTypes.Unknown;
			}
			
			foreach(ChildElement field in fields)
			{
				if(field.ElementType == "FieldDefinition" &&
				   field.GetString("PropertyName", "").ToLower() == propertyName.ToLower())
				{
					return (CommandFieldTypes)field.GetInt("PropertyType", (int)CommandFieldTypes.Unknown);
				}
			}
			
			return CommandFieldTypes.NotAvailable;
		}
		
		/// <summary>
		/// Reads the project's "general" sub-collection; a null project or a missing entry gives a
		/// new empty collection rather than null.
		/// </summary>
		protected static PersistedPropertiesCollection getGeneralProperties(PersistedPropertiesCollection projectProperties)
		{
			if(projectProperties == null)
			{
				return new PersistedPropertiesCollection("properties");
			}
			return projectProperties.GetPPC("general", new PersistedPropertiesCollection("properties"));
		}
		
		/// <summary>
		/// Same fallback rule as getGeneralProperties, but for the "sbGeneral" sub-collection.
		/// </summary>
		protected static PersistedPropertiesCollection getGeneralSBProperties(PersistedPropertiesCollection projectProperties)
		{
			if(projectProperties == null)
			{
				return new PersistedPropertiesCollection("properties");
			}
			return projectProperties.GetPPC("sbGeneral", new PersistedPropertiesCollection("properties"));
		}
		
		/// <summary>
		/// Two-level lookup of "sbTypeSpecific" and then the type key. A missing level at either
		/// step yields an empty collection, so callers can chain GetCEC without null checks.
		/// </summary>
		protected static PersistedPropertiesCollection getSBTypeSpecificProperties(PersistedPropertiesCollection projectProperties, string storyboardType)
		{
			if(projectProperties == null)
			{
				return new PersistedPropertiesCollection("properties");
			}
			return projectProperties
				.GetPPC("sbTypeSpecific", new PersistedPropertiesCollection("properties"))
				.GetPPC(storyboardType, new PersistedPropertiesCollection("properties"));
		}
		
		/// <summary>
		/// Finds the first "commanddefinition" child, compared in lower case, whose CommandName
		/// equals commandName, ignoring case. It returns null when nothing matches or the
		/// collection is null.
		/// </summary>
		protected static ChildElement getCommandDefinition(ChildElementCollection commands, string commandName)
		{
			if(commands == null)
			{
				return null;
			}
			
			foreach(ChildElement ce in commands)
			{
				if(ce.ElementType.ToLower() == "commanddefinition" &&
				   ce.GetString("CommandName", "").ToLower() == commandName.ToLower())
				{
					return ce;
				}
			}
			
			return null;
		}
		
		/// <summary>
		/// Builds, on each call, the field definitions that are kept even though the project
		/// definitions do not list them. "IsQuestion" is reserved as a boolean when the
		/// definition's IsQuestion is "yes" or "ask". Command storyboards also reserve
		/// "CommandType" as text, and audio sequencers reserve "AudioFile" as a sound.
		/// </summary>
		protected static ChildElementCollection getReservedPropertyFields(Storyboard sb, PersistedPropertiesCollection commandDefinition)
		{
			ChildElementCollection reservedFields = new ChildElementCollection("children");

			string isQuestion = commandDefinition.GetString("IsQuestion", "").ToLower();
			if(isQuestion == "yes" || isQuestion == "ask")
			{
				ChildElement field = new ChildElement("element", "");
				field.ElementType = "FieldDefinition";
				field.SetString("PropertyName", "IsQuestion", EncodingTypes.None);
				field.SetInt("PropertyType", (int)CommandFieldTypes.BooleanValue, EncodingTypes.None);
				reservedFields.Add(field);
			}
			
			switch(sb.SBType.ToLower())
			{
				case "command":
					ChildElement field = new ChildElement("element", "");
					field.ElementType = "FieldDefinition";
					field.SetString("PropertyName", "CommandType", EncodingTypes.None);
					field.SetInt("PropertyType", (int)CommandFieldTypes.SingleLineText, EncodingTypes.None);
					reservedFields.Add(field);
					break;
				
				case "audio sequencer":
				case "audiosequencer":
					field = new ChildElement("element", "");
					field.ElementType = "FieldDefinition";
					field.SetString("PropertyName", "AudioFile", EncodingTypes.None);
					field.SetInt("PropertyType", (int)CommandFieldTypes.Sound, EncodingTypes.None);
					reservedFields.Add(field);
					break;
				
				case "time sequencer":
				case "timesequencer":
				case "command sequencer":
				case "commandsequencer":
				// there are no reserved fields for time and command sequencers
				
				default:
					break;
			}
			
			return reservedFields;
		}
		
		/// <summary>
		/// Builds the reserved fields for child commands: audio and time sequencers keep a numeric
		/// "Position" on each child, and the other types reserve nothing.
		/// </summary>
		protected static ChildElementCollection getReservedChildrenFields(Storyboard sb, PersistedPropertiesCollection commandDefinition)
		{
			ChildElementCollection reservedFields = new ChildElementCollection("children");
			
			switch(sb.SBType.ToLower())
			{
				case "command":
				case "command sequencer":
				case "commandsequencer":
					// no children fields are reserved in this case
					break;
				
				case "audio sequencer":
				case "audiosequencer":
				case "time sequencer":
				case "timesequencer":
					ChildElement field = new ChildElement("element", "");
					field.ElementType = "FieldDefinition";
					field.SetString("PropertyName", "Position", EncodingTypes.None);
					field.SetInt("PropertyType", (int)CommandFieldTypes.Number, EncodingTypes.None);
					reservedFields.Add(field);
					break;

				default:
					break;
			}
			
			return reservedFields;
		}
		
		#endregion
	}
}
