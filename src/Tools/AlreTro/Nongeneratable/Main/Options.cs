/*
 * Holds the linker's command-line settings as public static fields that OptionsParser fills from
 * the arguments, and turns them into one finished configuration. InitAndSetup is the entry point.
 * It resets every field to its default, shows help or rejects unknown arguments, and rejects the
 * hidden G, B and T fields when set. It then checks option combinations and layers on preset
 * values for editor mode, dots mode, the chosen profile and predictable output, in that order. The
 * presets overwrite or extend what the user passed, so the fields hold the merged result once
 * InitAndSetup returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NiceIO;
using Unity.Options;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.Common.Profiles;
using Mono.Linker;

namespace AlreTro
{
    /// <summary>
    /// Each public static field is one option. The attributes give its help text and short alias,
    /// and HideFromHelp keeps an option out of the help listing.
    /// </summary>
    [ProgramOptions]
    public static class LinkerOptions
    {
        /// <summary>
        /// Null until the option is given. SetupOtherArgumentsBasedOnProfile creates the list when
        /// it must append the profile's search directories.
        /// </summary>
        [HelpDetails("Add a directory where the linker will look for assemblies")]
        [OptionAlias("d")]
        public static List<NPath> SearchDirectory;

        /// <summary>
        /// Null unless given. When IncludeProfileDescriptors is set, which editor mode does,
        /// SetupOtherArgumentsBasedOnProfile creates the list and appends the profile's descriptor
        /// directories.
        /// </summary>
        [HelpDetails("Add a directory where the linker will look for descriptor files")]
        [OptionAlias("f")]
        public static List<NPath> DescriptorDirectory;

        [HelpDetails("Specify the output directory, default to `output'")]
        [OptionAlias("o")]
        public static NPath Out;

        /// <summary>
        /// SetToDefaults starts this at Skip, but SetupOtherArgumentsCommon forces Link in both
        /// editor and dots mode, overriding any value the user passed.
        /// </summary>
        [HelpDetails("Action on the core assemblies, skip, copy or link, default to skip")]
        [OptionAlias("c")]
        public static AssemblyAction CoreAction;

        [HelpDetails("Action on the user assemblies, skip, copy or link, default to link")]
        [OptionAlias("u")]
        public static AssemblyAction UserAction;

        [HelpDetails("Action per assembly")]
        [OptionAlias("p")]
        public static string[] AdditionalAction;

        [HelpDetails("Add a new step to the pipeline.")]
        [OptionAlias("s")]
        public static string[] CustomStep;

        /// <summary>
        /// SetupOtherArgumentsBasedOnProfile turns null into an empty list whenever a profile is
        /// given, so with a profile set this is non-null after setup.
        /// </summary>
        [HelpDetails("Link from an XML descriptor")]
        [OptionAlias("x")]
        public static List<NPath> IncludeLinkXml;

        [HelpDetails("Link from a list of assemblies")]
        [OptionAlias("a")]
        public static NPath[] IncludeAssembly;

        [HelpDetails("Link public and family members from a list of assemblies")]
        [OptionAlias("r")]
        public static NPath[] IncludePublicAssembly;

        [HelpDetails("Assemblies in the directory will be processed for roots")]
        public static NPath[] IncludeDirectory;

        [HelpDetails("Link from an mono-api-info descriptor")]
        [OptionAlias("i")]
        public static string[] IncludeXApi;

        /// <summary>
        /// An empty value becomes `none` in editor and dots modes. With dots mode and the UnityTiny
        /// profile, any other user value is rejected and the value is forced to `none`.
        /// </summary>
        [HelpDetails(@"List of i18n assemblies to copy to the output directory.  Separated with a comma: none,all,cjk,mideast,other,rare,west.  Default is all")]
        [OptionAlias("l")]
        public static string I18n;

        /// <summary>
        /// Defaults to Conservative. Editor and dots modes branch on it, and editor mode throws
        /// NotSupportedException for any value other than Conservative, Aggressive or Experimental.
        /// </summary>
        [HelpDetails(@"How conservative or aggressive to be")]
        public static RuleSet RuleSet;

        [HideFromHelp]
        [OptionAlias("m")]
        public static string[] Parameter;

        /// <summary>
        /// Forced on by editor mode, dots mode and predictable output.
        /// </summary>
        [HelpDetails("Enables generation of debug symbols for each linked module")]
        public static bool LinkSymbols;

        /// <summary>
        /// Also switched on by SetupKeepDebugMembersIfAppropriate when the editor settings flags
        /// ask for debugging or a development build; nothing in this class switches it off after
        /// parsing.
        /// </summary>
        [HelpDetails("Enables preservation of members used via debugging attributes such as DebuggerDisplayAttribute")]
        public static bool KeepDebugMembers;

        [HelpDetails("Create a new unique guid for each linked module")]
        public static bool NewMvid;

        /// <summary>
        /// Forced on in both editor and dots mode by SetupOtherArgumentsCommon.
        /// </summary>
        [HelpDetails("The new unique guid for each linked module will be deterministic")]
        [OptionAlias("deterministic")]
        public static bool DeterministicMvid;

        /// <summary>
        /// Editor mode sets this and Experimental editor mode clears it again. Predictable output
        /// sets it last, so when predictable output is on, facades are kept.
        /// </summary>
        [HelpDetails("Facade assemblies will not be linked away")]
        public static bool KeepFacades;

        [HelpDetails("Disable processing of link xml files embedded in the assemblies being processed")]
        public static bool DisableEmbeddedLinkXml;

        [HelpDetails("Print the version number")]
        [OptionAlias("v")]
        public static bool Version;

        /// <summary>
        /// G, B and T are hidden and checked by BlockLegacyOptionsIfUsed: any non-empty value
        /// aborts setup with an ArgumentException naming the replacement option.
        /// </summary>
        [HideFromHelp]
        public static string          G;
        [HideFromHelp]
        public static string          B;
        [HideFromHelp]
        public static string          T;

        [HelpDetails("Enables generation of a preservation report.")]
        public static bool            EnableReport;

        [HelpDetails("Enables the reduced tracing feature.  This will result in less verbose tracing output")]
        public static bool            ReducedTracing;

        [HelpDetails("Specify the dependencies file path, if unset the default path is used: <output directory>/linker-dependencies.xml.gz")]
        public static string          DependenciesFile;

        [HideFromHelp]
        public static bool            DumpDependencies;

        [HelpDetails("A copy of the inputs to and outputs of the linker will be copied into a unique directory under --snapshot-out")]
        public static bool            EnableSnapshot;

        [HelpDetails("The directory where snapshots should be placed.  Defaults to %TEMP%\\AlreTro//Snapshots")]
        public static string          SnapshotOut;

        [HelpDetails("AlreTro will pause at start up until the DeleteToResume.txt file in the output directory is deleted")]
        public static bool            EnablePause;

        [HelpDetails("AlreTro will pause before exiting until the DeleteToResume.txt file in the output directory is deleted")]
        public static bool            EnableExitPause;

        [HelpDetails("Attributes on types, methods, etc will be removed if the attribute type is not used")]
        public static bool            UsedAttrsOnly;

        [HelpDetails("Enables performance profiling "
                   + " A profile.json file will be generated in the output directory")]
        public static bool            EnableProfiling;

        /// <summary>
        /// Forced on in editor and dots mode by SetupOtherArgumentsCommon.
        /// </summary>
        [HelpDetails("In linked assemblies, attributes on assemblies, types, and methods related to security will be removed")]
        public static bool            StripSecurity;

        [HelpDetails("Disables stripping of embedded link xml resources after they have been processed")]
        public static bool            DisableStripResources;

        /// <summary>
        /// Set to true by editor mode.
        /// </summary>
        [HideFromHelp]
        public static bool            SkipUnresolved;

        /// <summary>
        /// Null means no profile. A non-null value is required by editor mode, dots mode and the
        /// two profile options below, and it triggers SetupOtherArgumentsBasedOnProfile. The checks
        /// compare it to Profile.UnityTiny with == and test its type with `is UnityAotProfile`.
        /// </summary>
        [HelpDetails("The class library profile to link against")]
        public static RuntimeProfile  Dotnetprofile;

        /// <summary>
        /// Undefined means not given. Editor mode rejects Undefined, while dots mode replaces it
        /// with Il2Cpp.
        /// </summary>
        [HelpDetails("The runtime the code will be ran on.  `il2cpp` or `mono`")]
        public static DotnetRuntime   Dotnetruntime;

        [HelpDetails("The target architecture")]
        public static Architecture    Architecture;

        /// <summary>
        /// Null means unknown. The feature-disabling rules skip their platform tests when it is
        /// null, and Experimental editor mode requires it.
        /// </summary>
        [HelpDetails("The platform being targeted")]
        public static RuntimePlatform Platform;

        [HelpDetails("Enables searching of the profile directories for assemblies")]
        public static bool            IncludeProfileSearchDirs;

        [HelpDetails("Enables inclusion of linker descriptors for the specified dotnetprofile")]
        public static bool            IncludeProfileDescriptors;

        [HelpDetails("Removes the default search directories of `.` and `bin`")]
        public static bool            NoDefaultSearchDirs;

        [HelpDetails("Enables the same set of options that the unity editor would use")]
        public static bool            UseEditorOptions;

        [HelpDetails("Enables the same set of options that are used by dots")]
        public static bool            UseDotsOptions;

        [HelpDetails("Disables output to stdout")]
        public static bool            Silent;

        /// <summary>
        /// Names collected here come from the user and from the mode setup methods, which append
        /// without checking for entries already present.
        /// </summary>
        [HelpDetails("Disables processing of elements in link xml files tagged with the specified `feature` attribute")]
        public static List<string>    DisablePreserveFeature;

        /// <summary>
        /// Dots Experimental appends its feature list here; editor Experimental uses
        /// EnableFeatureForCore instead.
        /// </summary>
        [HideFromHelp]
        public static List<Feature>   EnableFeature;

        [HideFromHelp]
        public static List<Feature>   EnableFeatureForCore;

        [HideFromHelp]
        public static List<Feature>   EnableFeatureForUser;

        [HideFromHelp]
        public static List<Feature>   EnableFeatureForUnity;

        [HideFromHelp]
        public static bool            SkipModificationExceptions;

        [HelpDetails("Allows visibility changes in order to make modifications")]
        public static bool            AllowVisibilityChanges;

        /// <summary>
        /// Read by SetupKeepDebugMembersIfAppropriate, which tests the AllowDebugging and
        /// Development bits.
        /// </summary>
        [HelpDetails("Used to pass along bool settings from UnityEditor's `EditorUserBuildSettings`")]
        public static EditorSettingsFlags EditorSettingsFlag;

        [HelpDetails("Enables removal of entire unused UnityEngine modules")]
        public static bool            EnableEngineModuleStripping;

        /// <summary>
        /// Set to true by dots mode.
        /// </summary>
        public static bool            DisableEngineModuleSupport;

        /// <summary>
        /// This and the next field are set to true by editor mode.
        /// </summary>
        public static bool            KeepOverloadsOfRequiredByNative;

        public static bool            DisableRequiredByNativeForFieldsAndProperties;

        [HelpDetails("Enables special engine stripping behaviors")]
        public static List<EngineStripping.EngineStrippingFlags> EngineStrippingFlag;

        [HelpDetails("Path to the modules.asset file.  Required if engine module stripping is enabled")]
        public static NPath           EngineModulesAssetFile;

        [HelpDetails("Path to the file containing data from the editor.  Required if engine module stripping is enabled")]
        public static NPath           EditorDataFile;

        /// <summary>
        /// Set to true by editor mode.
        /// </summary>
        public static bool            IncludeUnityEngine;

        /// <summary>
        /// Rejected in dots mode when non-empty; the error names IncludePublicAssembly and
        /// IncludeAssembly as the alternatives.
        /// </summary>
        [HelpDetails("Assemblies to process for roots, applying unity specific root resolution logic")]
        public static NPath[]         IncludeUnityRootAssembly;

        /// <summary>
        /// UltraConservative by default. Editor mode with Aggressive or Experimental rules changes
        /// it to LessConservative.
        /// </summary>
        [HideFromHelp]
        public static UnityRootResolutionStrategy UnityRootStrategy;

        public static bool            NoSweep;

        /// <summary>
        /// Set to true by editor mode.
        /// </summary>
        public static bool            KeepLinkTimeAttributes;

        /// <summary>
        /// Dots mode turns this on before InitAndSetup checks it, so every dots run gets the
        /// predictable-output settings.
        /// </summary>
        [HelpDetails("Ensures the output is predictable.  This will enable/disable options that would normally lead to assemblies being removed")]
        public static bool            EnablePredictableOutput;

        /// <summary>
        /// Set to true by SetupOtherArgumentsForPredictableOutput.
        /// </summary>
        public static bool            DoNotDeleteAssemblies;

        [HelpDetails("Enables dumping of assemblies to il and running peverify.  Requires --enable-snapshot.  Will cause noticeable increase in runtime.")]
        public static bool            EnableIldump;

        /// <summary>
        /// A flag set. Editor and dots modes OR in BeforeFieldInit and UnusedFields, keeping any
        /// bits the user already set.
        /// </summary>
        [OptionAlias("disable-opt")]
        [HideFromHelp]
        public static CodeOptimizations DisableOptimization;

        [OptionAlias("enable-opt")]
        [HideFromHelp]
        public static CodeOptimizations EnableOptimization;

        [HideFromHelp]
        public static bool            NoMarkingExtensions;

        [HideFromHelp]
        public static bool            ExplicitReflection;

        [HideFromHelp]
        public static bool            EnableImprovedReflection;

        [HelpDetails("Indicate that this is a build with managed debugging enabled. Additional managed code may be preserved.")]
        public static bool            EnableDebugger;

        /// <summary>
        /// Resets every option to its starting value before each parse. The fields are static, so
        /// without this a second InitAndSetup call in the same process would inherit the previous
        /// run's lists and flags. List and array options go back to null, which the setup methods
        /// treat as not given.
        /// </summary>
        static void SetToDefaults()
        {
            SearchDirectory                                   = null;
            DescriptorDirectory                               = null;
            Out                                               = null;
            CoreAction                                        = AssemblyAction.Skip;
            UserAction                                        = AssemblyAction.Link;
            AdditionalAction                                  = null;
            CustomStep                                        = null;
            IncludeLinkXml                                    = null;
            IncludeAssembly                                   = null;
            IncludePublicAssembly                             = null;
            IncludeDirectory                                  = null;
            IncludeXApi                                       = null;
            I18n                                              = null;
            RuleSet                                           = RuleSet.Conservative;
            Parameter                                         = null;
            LinkSymbols                                       = false;
            KeepDebugMembers                                  = false;
            NewMvid                                           = false;
            DeterministicMvid                                 = false;
            KeepFacades                                       = false;
            DisableEmbeddedLinkXml                            = false;
            Version                                           = false;
            EnableReport                                      = false;
            ReducedTracing                                    = false;
            DependenciesFile                                  = null;
            DumpDependencies                                  = false;
            EnableSnapshot                                    = false;
            SnapshotOut                                       = null;
            EnablePause                                       = false;
            EnableExitPause                                   = false;
            UsedAttrsOnly                                     = false;
            EnableProfiling                                   = false;
            StripSecurity                                     = false;
            SkipUnresolved                                    = false;
            DisableStripResources                             = false;

            Dotnetprofile                                     = null;
            Dotnetruntime                                     = DotnetRuntime.Undefined;
            Architecture                                      = null;
            Platform                                          = null;

            IncludeProfileSearchDirs                          = false;
            IncludeProfileDescriptors                         = false;
            UseEditorOptions                                  = false;
            UseDotsOptions                                    = false;
            Silent                                            = false;
            NoDefaultSearchDirs                               = false;

            DisablePreserveFeature                            = null;
            EnableFeature                                     = null;
            EnableFeatureForCore                              = null;
            EnableFeatureForUser                              = null;
            EnableFeatureForUnity                             = null;

            SkipModificationExceptions                        = false;
            AllowVisibilityChanges                            = false;

            EditorSettingsFlag                                = EditorSettingsFlags.None;
            EnableEngineModuleStripping                       = false;
            DisableEngineModuleSupport                        = false;
            KeepOverloadsOfRequiredByNative                   = false;
            DisableRequiredByNativeForFieldsAndProperties     = false;
            EngineStrippingFlag                               = null;
            EngineModulesAssetFile                            = null;
            EditorDataFile                                    = null;

            IncludeUnityEngine                                = false;
            IncludeUnityRootAssembly                          = null;
            UnityRootStrategy                                 = UnityRootResolutionStrategy.UltraConservative;

            NoSweep                                           = false;
            KeepLinkTimeAttributes                            = false;

            EnablePredictableOutput                           = false;
            DoNotDeleteAssemblies                             = false;

            DisableOptimization                               = CodeOptimizations.None;
            EnableOptimization                                = CodeOptimizations.None;

            EnableIldump                                      = false;
            ExplicitReflection                                = false;
            NoMarkingExtensions                               = false;
            EnableImprovedReflection                          = false;
            EnableDebugger                                    = false;

            G = null;
            B = null;
            T = null;
        }

        public static bool InitAndSetup(string[] args)
        {
            // Defaults must be in place before the parser writes the user's values over them.
            SetToDefaults();
            // No arguments at all is treated like a help request: help is printed and false tells
            // the caller not to continue.
            if (OptionsParser.HelpRequested(args) || args.Length == 0)
            {
                OptionsParser.DisplayHelp(typeof(LinkerOptions).Assembly, false);
                return false;
            }

            // Prepare writes recognized options into the fields and returns what it could not
            // match. Anything left is printed one per line, and setup stops with false.
            var argsList = OptionsParser.Prepare(args, typeof(LinkerOptions).Assembly, false, OptionsHelpers.CommonCustomOptionParser).ToList();
            if (argsList.Count > 0)
            {
                Console.WriteLine("Unknown arguments : ");
                foreach (var arg in argsList)
                {
                    Console.WriteLine("\t {0}", arg);
                }
                return false;
            }

            // Validation runs on the user's own values, before any mode preset changes them. For
            // example, dots mode with UnityTiny and I18n=cjk is rejected here, even though the
            // dots setup would later force `none`.
            BlockLegacyOptionsIfUsed();

            ValidateArguments();

            // Editor mode runs before the profile step, so the IncludeProfileDescriptors it sets
            // makes that step append the profile's descriptor directories.
            if (UseEditorOptions)
                SetupOtherArgumentsForUseEditorOptions();

            if (UseDotsOptions)
                SetupOtherArgumentsForUseDotsOptions();

            if (Dotnetprofile != null)
                SetupOtherArgumentsBasedOnProfile();

            // Checked last so that dots mode, which sets EnablePredictableOutput, also gets these
            // settings. Running last also lets them override earlier presets, such as Experimental
            // editor mode clearing KeepFacades.
            if (EnablePredictableOutput)
                SetupOtherArgumentsForPredictableOutput();
            return true;
        }

        /// <summary>
        /// Maps a field name to the option name the parser uses for it, so error messages cite the
        /// option as typed on the command line.
        /// </summary>
        public static string NameFor(string fieldName)
        {
            return OptionsParser.OptionNameFor(typeof(LinkerOptions), fieldName);
        }

        /// <summary>
        /// Builds a name=value string. For example, FormatArgument("RuleSet", RuleSet.Aggressive)
        /// yields the RuleSet option name, an equals sign and Aggressive.
        /// </summary>
        public static string FormatArgument(string fieldName, object value)
        {
            return $"{NameFor(fieldName)}={value}";
        }

        /// <summary>
        /// Throws when any of G, B or T carries a non-empty value, and each message names the
        /// boolean option that takes its place. Null and empty strings both count as unset.
        /// </summary>
        static void BlockLegacyOptionsIfUsed()
        {
            if (!String.IsNullOrEmpty(G))
            {
                throw new ArgumentException($"The -g <bool> argument has changed.  Please use {NameFor("NewMvid")} to enable the guid regeneration step");
            }
            if (!String.IsNullOrEmpty(B))
            {
                throw new ArgumentException($"The -b <bool> argument has changed.  Please use {NameFor("LinkSymbols")} to enable symbol linking");
            }
            if (!String.IsNullOrEmpty(T))
            {
                throw new ArgumentException($"The -t <bool> argument has changed.  Please use {NameFor("KeepFacades")} to keeping facade assemblies");
            }
        }

        /// <summary>
        /// Rejects inconsistent combinations by throwing ArgumentException with the option names
        /// from NameFor. It only reads fields and runs before the presets, so requirements such as
        /// a profile for editor mode must come from the user.
        /// </summary>
        static void ValidateArguments()
        {
            if (UseEditorOptions)
            {
                if (Dotnetprofile == null)
                    throw new ArgumentException($"The {NameFor("Dotnetprofile")} is required when {NameFor("UseEditorOptions")} is used");

                if (Dotnetruntime == DotnetRuntime.Undefined)
                    throw new ArgumentException($"The {NameFor("Dotnetruntime")} is required when {NameFor("UseEditorOptions")} is used");

                // Platform is needed only for Experimental editor runs, where the feature rules
                // use its COM support.
                if (RuleSet == RuleSet.Experimental)
                {
                    if (Platform == null)
                        throw new ArgumentException($"The {NameFor("Platform")} is required when {NameFor("UseEditorOptions")} and the value of {NameFor("RuleSet")} is {RuleSet}");
                }
            }

            if (UseDotsOptions)
            {
                if (Dotnetprofile == null)
                    throw new ArgumentException($"The {NameFor("Dotnetprofile")} is required when {NameFor("UseDotsOptions")} is used");

                // A null or empty I18n, or `none`, passes. Any other value fails when the profile
                // is UnityTiny.
                if (!String.IsNullOrEmpty(I18n) && I18n != "none"
                    && Dotnetprofile == Profile.UnityTiny)
                    throw new ArgumentException($"When using dots options and the profile is {Profile.UnityTiny}, " +
                        $"the only supported value for {NameFor("I18n")} is `none`");

                if (IncludeUnityRootAssembly != null && IncludeUnityRootAssembly.Any())
                    throw new ArgumentException($"{NameFor("IncludeUnityRootAssembly")} cannot be used with dots options.  Use {NameFor("IncludePublicAssembly")} or {NameFor("IncludeAssembly")} instead");
            }

            // Reached only after both per-mode blocks pass, so their individual errors are
            // reported first.
            if (UseDotsOptions && UseEditorOptions)
                throw new ArgumentException($"The {NameFor("UseDotsOptions")} and {NameFor("UseEditorOptions")} cannot be used together");

            if (Dotnetprofile == null && IncludeProfileSearchDirs)
                throw new ArgumentException($"The {NameFor("IncludeProfileSearchDirs")} can only be used when the {NameFor("Dotnetprofile")} option is used");

            if (Dotnetprofile == null && IncludeProfileDescriptors)
                throw new ArgumentException($"The {NameFor("IncludeProfileDescriptors")} can only be used when the {NameFor("Dotnetprofile")} option is used");

            if (Dotnetprofile == Profile.UnityTiny && IncludeProfileDescriptors)
                throw new ArgumentException($"The {NameFor("IncludeProfileDescriptors")} is not supported with profile `{Profile.UnityTiny.Name}`");
        }

        /// <summary>
        /// Keeps output from depending on what the linker would otherwise drop: assemblies are not
        /// deleted, facades are kept and symbols are linked. It only sets values to true.
        /// </summary>
        static void SetupOtherArgumentsForPredictableOutput()
        {
            DoNotDeleteAssemblies = true;
            KeepFacades = true;
            LinkSymbols = true;
        }
        /// <summary>
        /// Extends directory lists from the profile and needs Dotnetprofile non-null, which
        /// InitAndSetup checks before calling. Descriptor directories depend on profile, runtime
        /// and rule set, so this runs after the mode presets have settled Dotnetruntime; dots mode
        /// may have just changed Undefined to Il2Cpp.
        /// </summary>
        static void SetupOtherArgumentsBasedOnProfile()
        {
            if (IncludeProfileDescriptors)
            {
                if (DescriptorDirectory == null)
                    DescriptorDirectory = new List<NPath>();

                DescriptorDirectory.AddRange(DescriptorDirectoryUtils.DirectoriesFor(Dotnetprofile, Dotnetruntime, RuleSet));
            }

            // Created empty even when nothing is added, so the list is non-null after setup
            // whenever a profile is given.
            if (IncludeLinkXml == null)
                IncludeLinkXml = new List<NPath>();

            if (IncludeProfileSearchDirs)
            {
                if (SearchDirectory == null)
                    SearchDirectory = new List<NPath>();

                SearchDirectory.AddRange(Dotnetprofile.SearchDirectories);
            }
        }

        /// <summary>
        /// Shared by editor and dots modes. Its assignments overwrite user values, except I18n,
        /// which is only filled when empty, and DisableOptimization, which gains bits through OR.
        /// </summary>
        static void SetupOtherArgumentsCommon()
        {
            if (String.IsNullOrEmpty(I18n))
                I18n = "none";

            CoreAction = AssemblyAction.Link;

            LinkSymbols = true;

            DeterministicMvid = true;

            StripSecurity = true;

            DisableOptimization |= CodeOptimizations.BeforeFieldInit;
            DisableOptimization |= CodeOptimizations.UnusedFields;
        }

        /// <summary>
        /// Builds the link-xml features to skip in editor mode. Example: Experimental rules, the
        /// Il2Cpp runtime and a platform without COM support give remoting, sre, com and etw. With
        /// other rule sets only etw can be added, and only when the platform is known and is not
        /// Windows.
        /// </summary>
        static void SetupDisablePreserveFeaturesForEditorMode()
        {
            if (DisablePreserveFeature == null)
                DisablePreserveFeature = new List<String>();

            if (RuleSet == RuleSet.Experimental)
            {
                if (Dotnetruntime == DotnetRuntime.Il2Cpp)
                    DisablePreserveFeature.Add("remoting");
                if (Dotnetruntime == DotnetRuntime.Il2Cpp || Dotnetprofile is UnityAotProfile)
                    DisablePreserveFeature.Add("sre");
                if (Platform != null && !Platform.SupportsCom)
                    DisablePreserveFeature.Add("com");
                DisablePreserveFeature.Add("etw");
            }
            else
            {
                if (Platform != null && !Platform.IsWindows)
                    DisablePreserveFeature.Add("etw");
            }
        }

        /// <summary>
        /// Feature rules for dots mode. Remoting, sre and com use the same tests as Experimental
        /// editor mode whatever the rule set. Etw is added only for a UnityAotProfile, and then
        /// only when the platform is non-Windows or the rules are Experimental. Example: Il2Cpp, a
        /// non-AOT profile and a null platform give remoting and sre.
        /// </summary>
        static void SetupDisablePreserveFeaturesForDotsMode()
        {
            if (DisablePreserveFeature == null)
                DisablePreserveFeature = new List<string>();

            if (Dotnetruntime  == DotnetRuntime.Il2Cpp )
                DisablePreserveFeature.Add("remoting");

            if (Dotnetruntime  == DotnetRuntime.Il2Cpp || Dotnetprofile is UnityAotProfile)
                DisablePreserveFeature.Add("sre");

            if (Platform != null && !Platform.SupportsCom)
                DisablePreserveFeature.Add("com");

            if (Dotnetprofile is UnityAotProfile)
            {
                if ((Platform != null && !Platform.IsWindows) || RuleSet == RuleSet.Experimental)
                    DisablePreserveFeature.Add("etw");
            }
        }

        /// <summary>
        /// Applies the editor preset: fixed flags first, then the common settings, the feature
        /// rules and the rule-set changes. The order matters for KeepFacades, which the
        /// Experimental branch turns back off after it is set here.
        /// </summary>
        static void SetupOtherArgumentsForUseEditorOptions()
        {
            IncludeProfileDescriptors = true;
            KeepFacades = true;
            SkipUnresolved = true;
            IncludeUnityEngine = true;
            KeepLinkTimeAttributes = true;
            KeepOverloadsOfRequiredByNative = true;
            DisableRequiredByNativeForFieldsAndProperties = true;

            SetupOtherArgumentsCommon();
            SetupDisablePreserveFeaturesForEditorMode();

            if (RuleSet == RuleSet.Conservative)
            {
                SetupKeepDebugMembersIfAppropriate();
            }
            else if (RuleSet == RuleSet.Aggressive)
            {
                UnityRootStrategy = UnityRootResolutionStrategy.LessConservative;

                SetupKeepDebugMembersIfAppropriate();
            }
            else if (RuleSet == RuleSet.Experimental)
            {
                // Experimental overrides the KeepFacades set above and enables extra code
                // transformations, limited to core assemblies through EnableFeatureForCore.
                KeepFacades = false;
                UsedAttrsOnly = true;
                UnityRootStrategy = UnityRootResolutionStrategy.LessConservative;

                if (EnableFeatureForCore == null)
                    EnableFeatureForCore = new List<Feature>();

                EnableFeatureForCore.AddRange(new[]
                    {
                        Feature.EmptyNonReturningMethodRemoval,
                        Feature.Inlining,
                        Feature.InlineGetters,
                        Feature.InlineSetters,
                        Feature.ConstantCompareReduction,
                        Feature.PlatformFixing,
                        Feature.UnreachableBranchRemoval,
                        Feature.CleanupStrandedUnusedStores,
                        Feature.CleanupEmptyBranches,
                        Feature.EmptyScopeRemoval
                    });
            }
            else
            {
                // ValidateArguments does not restrict RuleSet, so an unknown value surfaces here.
                throw new NotSupportedException($"Unsupported {nameof(RuleSet)} value of {RuleSet}");
            }
        }

        /// <summary>
        /// Applies the dots preset. It runs after ValidateArguments, so an Undefined runtime or an
        /// empty I18n accepted there is filled in here.
        /// </summary>
        static void SetupOtherArgumentsForUseDotsOptions()
        {
            SetupOtherArgumentsCommon();

            // InitAndSetup checks this flag after the mode presets, so setting it here also
            // applies the predictable-output settings.
            EnablePredictableOutput = true;

            // dots only supports the il2cpp backend, so as a convenience, use that if an option is not specified
            if (Dotnetruntime == DotnetRuntime.Undefined)
                Dotnetruntime = DotnetRuntime.Il2Cpp;

            // Overwrites even an I18n the user gave; validation has already limited it to empty or
            // `none` for UnityTiny.
            if (Dotnetprofile == Profile.UnityTiny)
                I18n = "none";

            UsedAttrsOnly = true;

            DisableEngineModuleSupport = true;

            // Must follow the runtime default above, since the remoting and sre rules test whether
            // Dotnetruntime is Il2Cpp.
            SetupDisablePreserveFeaturesForDotsMode();

            if (RuleSet == RuleSet.Experimental)
            {
                if (EnableFeature == null)
                    EnableFeature = new List<Feature>();

                // Unlike editor mode, these features go into the general EnableFeature list, not
                // the core-only one, and the list adds CleanupUnusedLocals.
                EnableFeature.AddRange(new[]
                    {
                        Feature.EmptyNonReturningMethodRemoval,
                        Feature.EmptyScopeRemoval,
                        Feature.UnreachableBranchRemoval,
                        Feature.PlatformFixing,
                        Feature.Inlining,
                        Feature.InlineGetters,
                        Feature.InlineSetters,
                        Feature.ConstantCompareReduction,
                        Feature.CleanupStrandedUnusedStores,
                        Feature.CleanupEmptyBranches,
                        Feature.CleanupUnusedLocals
                    });
            }
            else
            {
                SetupKeepDebugMembersIfAppropriate();
            }
        }

        /// <summary>
        /// Turns KeepDebugMembers on when the editor flags include AllowDebugging or Development.
        /// With neither bit it leaves the current value alone, so a user-given true survives.
        /// </summary>
        static void SetupKeepDebugMembersIfAppropriate()
        {
            if (EditorSettingsFlag.HasFlag(EditorSettingsFlags.AllowDebugging) ||
                EditorSettingsFlag.HasFlag(EditorSettingsFlags.Development))
                KeepDebugMembers = true;
        }
    }
}
