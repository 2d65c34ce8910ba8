/*
 * Turns validated command-line arguments into a project Makefile by filling placeholders in a
 * template that sits next to the executable. The constructor sorts the semicolon-separated inputs
 * into per-kind lists. GenerateMakefile then runs three steps in a fixed order: ChooseTemplateFile
 * sets _templateFileName, CalculateVPath builds _vpath from source file locations through
 * UpdateVPath and PathExists, and PopulateProjectSpecifics reads both fields.
 * PopulateProjectSpecifics fills each placeholder using AddFileListToContent and GetPackageString
 * and writes the result to the Makefile path. Paths are written with forward slashes, joined with
 * backslash-newline-tab continuations, and wrapped in "$(call _shortname,...)" when they are
 * rooted or contain spaces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Text;

namespace MakefileGenerator
{
   public class MakefileGenerator
   {
      /// <summary>
      /// Include directories exactly as split from the "d" argument; they are not trimmed, and
      /// empty entries are kept.
      /// </summary>
      protected string[]     _includeDirs;
      protected List<string> _libraries;
      /// <summary>
      /// The source lists are filled only by the constructor, by file extension. Each list's count
      /// decides whether its Makefile section is written or removed.
      /// </summary>
      protected List<string> _cSrcFileList;
      protected List<string> _cppSrcFileList;
      protected List<string> _cifFileList;
      protected List<string> _carFileList;
      protected List<string> _idlFileList;
      protected List<string> _luaFileList;

      /// <summary>
      /// Output path from "m". UpdateVPath also uses it, so it must be set before CalculateVPath
      /// runs.
      /// </summary>
      protected string _makefilePath;
      protected string _templateFileName;
      protected string _targetName;
      /// <summary>
      /// Semicolon-separated directory list. CalculateVPath builds it, and every append ends in
      /// ';', so PopulateProjectSpecifics can trim one trailing ';' before splitting.
      /// </summary>
      protected string _vpath;

      /// <summary>
      /// Raw "p" argument, kept unparsed until PopulateProjectSpecifics. Null means the package
      /// section is removed from the template.
      /// </summary>
      protected string _pkgFiles;
      /// <summary>
      /// One entry per build variant, taken from "v" after splitting on '|'. Each entry is a
      /// variant name, optionally followed by "?LIBDIRS=" and "?DEFINES=" sections holding
      /// semicolon-separated lists.
      /// </summary>
      protected string[] _variantSettings;   // Eg. string s = "Win32_debug?LIBDIRS=\"\"|Win32_Release?LIBDIRS=''|ARM_Debug?LIBDIRS=c:\|ARM_Release?LIBDIRS=c:\";
      /// <summary>
      /// Windows API call that UpdateVPath uses to get the 8.3 short form of a rooted path that
      /// contains spaces.
      /// </summary>
      [DllImport("kernel32.dll", EntryPoint="GetShortPathName", CharSet=CharSet.Auto)]
      public static extern int GetShortPathName([MarshalAs(UnmanagedType.LPTStr)]string path, 
          [MarshalAs(UnmanagedType.LPTStr)] StringBuilder shortPath, 
          int shortPathLength);
      

      /// <summary>
      /// Expects "f", "d", "m" and "t" to be present, as ReportError checks; a missing "f" or "d"
      /// would make Split throw here.
      /// </summary>
      public MakefileGenerator(CommandArguments args)
      {
         // A trailing ';' yields an empty entry. It matches no known extension, so the sort loop
         // below drops it.
         string[] sources     = args["f"].Split(';');
         _includeDirs         = args["d"].Split(';');
         _makefilePath        = args["m"];
         _targetName          = args["t"];
         string[] libDirs;
         // Library entries are trimmed; other lists are not. When "l" is absent, _libraries stays
         // null until PopulateProjectSpecifics replaces it with an empty list.
         if (args["l"] != null)
         {
            libDirs              = args["l"].Split(';');
            _libraries           = new List<string>();
            foreach (string s in libDirs)
            {
               _libraries.Add(s.Trim());
            }
         }

         string rearrangedString;
         if(args["v"] != null)   // Eg. string s = "Win32_debug?LIBDIRS=\"\"|Win32_Release?LIBDIRS=''|ARM_Debug?LIBDIRS=c:\|ARM_Release?LIBDIRS=c:\";
         {
            // Outer '|' characters are trimmed and empty pieces are dropped. For example,
            // "|A?LIBDIRS=x||B|" gives the two entries "A?LIBDIRS=x" and "B".
            rearrangedString = args["v"].Trim('|');
            _variantSettings = rearrangedString.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
         }
         if(args["p"] != null)
         {
            _pkgFiles = args["p"];
         }

         _cSrcFileList   = new List<string>();
         _cppSrcFileList = new List<string>();
         _cifFileList    = new List<string>();
         _carFileList    = new List<string>();
         _idlFileList    = new List<string>();
         _luaFileList    = new List<string>();

         // Extension matching ignores case, so "Main.CPP" and "main.cpp" both go to the C++ list.
         // A file with any other extension is silently ignored.
         foreach(string s in sources)
         {
            if(s.ToUpper().EndsWith(".C"))
            {
               _cSrcFileList.Add(s);
            }
            else if(s.ToUpper().EndsWith(".CPP"))
            {
               _cppSrcFileList.Add(s);
            }
            else if(s.ToUpper().EndsWith(".IDL"))
            {
               _idlFileList.Add(s);
            }
            else if(s.ToUpper().EndsWith(".CIF"))
            {
               _cifFileList.Add(s);
            }
            else if(s.ToUpper().EndsWith(".CAR"))
            {
               _carFileList.Add(s);
            }
            else if(s.ToUpper().EndsWith(".LUA"))
            {
               _luaFileList.Add(s);
            }
         }
      }

      /// <summary>
      /// Returns 0 on success, 1 when no Makefile path is set, and 2 when template processing
      /// throws.
      /// </summary>
      public int GenerateMakefile()
      {
         if(_makefilePath != null)
         {
            // The order is required: PopulateProjectSpecifics reads _templateFileName and _vpath,
            // which these two calls set. Without them, the null values would throw inside its try
            // block and the method would return 2.
            ChooseTemplateFile();
            CalculateVPath();
            return PopulateProjectSpecifics();
         }
         else
         {
            string errorString = Resources.E_MakfilePathNotSpecified;
            Console.Error.WriteLine(errorString);
            return 1;
         }
      }

      /// <summary>
      /// Maps the target extension to a template file in the executable's own directory. ".MOD" is
      /// tested before ".MOD1" without any conflict, because "x.mod1" does not end in ".MOD". An
      /// unknown extension only prints an error and leaves _templateFileName null, so the later
      /// StreamReader call fails and the run returns 2.
      /// </summary>
      public void ChooseTemplateFile()
      {
         string templateDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

         if(_targetName.ToUpper().EndsWith(".MOD"))
         {
            _templateFileName = Path.Combine(templateDir, "ModMakefile");
         }
         else if(_targetName.ToUpper().EndsWith(".MOD1"))
         {
            _templateFileName = Path.Combine(templateDir, "Mod1Makefile");
         }
         else if(_targetName.ToUpper().EndsWith(".LUA"))
         {
            _templateFileName = Path.Combine(templateDir, "LuaMakefile");
         }
         else
         {
            string errorString = Resources.E_InvalidTargetSpecified;
            Console.Error.WriteLine(errorString);
         }
      }

      /// <summary>
      /// Fills the template's bracketed placeholders one at a time and writes the result to
      /// _makefilePath. Each file-list section is either filled or removed by AddFileListToContent.
      /// Any exception is reported and turned into return code 2, and the file is then not written,
      /// because WriteAllText is the last step.
      /// </summary>
      public int PopulateProjectSpecifics()
      {
         try
         {
           
                  // The whole template is loaded into memory, and every replacement below works on
                  // this single string.
                  StreamReader templateStream = new StreamReader(_templateFileName);
                  // Make function call that wraps paths which are rooted or contain spaces. Each
                  // use here must be closed with ')' by the code that adds it.
                  string begin = "$(call _shortname,";
                  string fileContent = templateStream.ReadToEnd();

                  templateStream.Close();

                  //generic replacements
                  fileContent = fileContent.Replace("[TARGET_NAME]", Path.GetFileNameWithoutExtension(_targetName.ToLower()));

                  //Determine Include path
                  string incDirString = "";
                  // Joins the include directories into one make value. For example,
                  // "c:\sdk\inc;..\inc" becomes "$(call _shortname,c:/sdk/inc) \", then a newline,
                  // then a tab and "../inc".
                  for (int i = 0; i < _includeDirs.Length; i++)
                  {
                     if (Path.IsPathRooted(_includeDirs[i]))
                     {
                        incDirString += begin + _includeDirs[i].Replace("\\", "/") + ")";
                     }
                     else
                     {
                        incDirString += _includeDirs[i].Replace("\\", "/");
                     }

                     // No continuation is added after the last entry, so the value ends cleanly
                     // where the template's [INC_DIRS] placeholder ends.
                     if (i != _includeDirs.Length - 1)
                     {
                        incDirString += " \\" + Environment.NewLine + "\t";
                     }
                  }
                  //Replace known variables with the qmake specific ones.
                  incDirString = incDirString.Replace("$(BREWMPSDK)", "$(BREWMP_PLATFORM_DIR)");
                  incDirString = incDirString.Replace("${BREWMPSDK}", "$(BREWMP_PLATFORM_DIR)");
                  incDirString = incDirString.Replace("$(BREWMP_PLATFORM)", "$(BREWMP_PLATFORM_DIR)");
                  incDirString = incDirString.Replace("${BREWMP_PLATFORM}", "$(BREWMP_PLATFORM_DIR)");
                  fileContent = fileContent.Replace("[INC_DIRS]", incDirString);

                  // C++ targets get extra C helper sources: glibc_stubs when V_TARGET is armgcc,
                  // and "<type>_malloc" for every target except Win32 and mingw.
                  if (_cppSrcFileList.Count > 0)
                  {
                     string target_name = Path.GetFileNameWithoutExtension(_targetName.ToLower());
                     string targettype = "mod";
                     // The helper name follows the target type, so "x.mod1" adds "mod1_malloc" and
                     // any other target adds "mod_malloc".
                     if (_targetName.ToUpper().EndsWith(".MOD1"))
                        targettype = "mod1";

                        //HelperFunctions for C++

                        string cpp_helper ="ifeq ($(V_TARGET),armgcc)" +
                            Environment.NewLine + 
                            target_name +
                            "_C_SRCS +=glibc_stubs" +
                            Environment.NewLine + 
                            "endif" + 
                            Environment.NewLine + 
                            Environment.NewLine + 
                            "ifneq ($(V_TARGET),Win32)" + 
                            Environment.NewLine + 
                            "ifneq ($(V_TARGET),mingw)" + 
                            Environment.NewLine;

                        cpp_helper += target_name + 
                            "_C_SRCS +=" +
                            targettype +
                            "_malloc" + 
                            Environment.NewLine + 
                            "endif" + 
                            Environment.NewLine + 
                            "endif" + 
                            Environment.NewLine + 
                            Environment.NewLine;

                        // The search string includes the trailing newline, so without C++ sources
                        // the placeholder line disappears completely. The template must use the
                        // platform newline for this to match.
                        fileContent = fileContent.Replace("[CPP_HELPER_FILES]" + Environment.NewLine, cpp_helper);
                  }
                  else
                  {
                        fileContent = fileContent.Replace("[CPP_HELPER_FILES]" + Environment.NewLine, "");
                  }


                  //Determine the c_Source Files
                  StringBuilder builder = new StringBuilder(Environment.NewLine + "# specifies all the C source files that need to be compiled" + Environment.NewLine + Path.GetFileNameWithoutExtension(_targetName.ToLower()) + "_C_SRCS = [PROJECT_C_SRCS]" + Environment.NewLine);
                  // Each builder text must match the template's section byte for byte. When the
                  // list is empty, AddFileListToContent removes that entire section, including its
                  // comment line and its variable assignment.
                  fileContent = AddFileListToContent(_cSrcFileList, fileContent, "[PROJECT_C_SRCS]", builder.ToString(), true, false);

                  //Determine the Lua_Source Files
                  builder = new StringBuilder(Environment.NewLine + "# specifies all the Lua source files that need to be compiled" + Environment.NewLine + Path.GetFileNameWithoutExtension(_targetName.ToLower()) + "_LUA_SRCS = [PROJECT_LUA_SRCS]" + Environment.NewLine);
                  fileContent = AddFileListToContent(_luaFileList, fileContent, "[PROJECT_LUA_SRCS]", builder.ToString(), true, false);

                  //Determine the cpp_Source Files
                  builder = new StringBuilder(Environment.NewLine + "# specifies all the C++ source files that need to be compiled" + Environment.NewLine + Path.GetFileNameWithoutExtension(_targetName.ToLower()) + "_CPP_SRCS = [PROJECT_CPP_SRCS]" + Environment.NewLine);
                  fileContent = AddFileListToContent(_cppSrcFileList, fileContent, "[PROJECT_CPP_SRCS]", builder.ToString(), true, false);

                  //Determine the Cif files to be compiled
                  builder = new StringBuilder(Environment.NewLine + "# specifies the cif files to be compiled" + Environment.NewLine + Path.GetFileNameWithoutExtension(_targetName.ToLower()) + "_CIFS = [PROJECT_CIFS]" + Environment.NewLine);
                  // CIFs keep their directory, and an empty CIF list puts a copy rule for .mif
                  // files in place of the section instead of just deleting it.
                  fileContent = AddFileListToContent(_cifFileList, fileContent, "[PROJECT_CIFS]", builder.ToString(), false, true);

                  //Determine the library paths
                  builder = new StringBuilder(Environment.NewLine + Path.GetFileNameWithoutExtension(_targetName.ToLower()) + "_LIBS = [PROJECT_LIBS]" + Environment.NewLine);
                  // Replaces a missing "l" argument with an empty list, so the libraries section
                  // is removed instead of AddFileListToContent throwing on null.
                  if(_libraries == null)
                  {
                     _libraries = new List<string>();
                  }
                  fileContent = AddFileListToContent(_libraries, fileContent, "[PROJECT_LIBS]", builder.ToString(), false, false);
                  
                  //Determine the vpath
                  if(_vpath.EndsWith(" "))
                     _vpath = _vpath.Substring(0, _vpath.Length -1);
                  // CalculateVPath always leaves a trailing ';', and removing it here keeps Split
                  // from producing an empty last entry. For example, ".;src;" becomes ".;src" and
                  // then "." and "src".
                  if(_vpath.EndsWith(";"))
                     _vpath = _vpath.Substring(0, _vpath.Length - 1).Trim();
                  string[] pathList = _vpath.Split(';');
                  string pathString = "";
                  for(int i = 0; i < pathList.Length; i++)
                  {
                     pathString += pathList[i];
                     if(i != pathList.Length - 1)
                     {
                        pathString += " \\" + Environment.NewLine + "\t";
                     }
                  }

                  // [VPATH] gets the same backslash-newline-tab continuation layout as the include
                  // directories.
                  fileContent = fileContent.Replace("[VPATH]", pathString);

                  //Determine the idl files to build
                  builder = new StringBuilder(Environment.NewLine + "# specifies all the idl files to build" + Environment.NewLine + Path.GetFileNameWithoutExtension(_targetName.ToLower()) + "_IDLS = [PROJECT_IDLS]" + Environment.NewLine);
                  fileContent = AddFileListToContent(_idlFileList, fileContent, "[PROJECT_IDLS]", builder.ToString(), false, false);

                  //Determine the resource files to be compiled
                  builder = new StringBuilder(Environment.NewLine + "# specifies the resource files to be compiled" + Environment.NewLine + Path.GetFileNameWithoutExtension(_targetName.ToLower()) + "_CARS = [PROJECT_CARS]" + Environment.NewLine);
                  fileContent = AddFileListToContent(_carFileList, fileContent, "[PROJECT_CARS]", builder.ToString(), false, false);

                  //Determine the package settings
                  if(_pkgFiles != null)
                  {
                     // Placeholder text that is overwritten in both branches below before it is
                     // used.
                     String strPackageFilesCondition = "# specifies package files ";
                     
                     // "|ARM|" splits the argument into Win32 settings before it and ARM settings
                     // after it. For example, "|Win32_Debug|a.dll|Win32_Release|b.dll|ARM|c.dll"
                     // gives a.dll for debug, b.dll for release and c.dll for ARM.
                     if ( _pkgFiles.Contains ( "|ARM|") )
                     {
                        
                        string pkgFilesWin32 = _pkgFiles.Substring(0,_pkgFiles.IndexOf("|ARM|"));
                        string pkgFilesArm = _pkgFiles.Substring (_pkgFiles.IndexOf("|ARM|") + "|ARM|".Length) ;
                        string pkgFilesString   = "";
                        string pkgFilesSpecific ;
                        // The two Win32 conditional blocks are emitted only when both markers are
                        // present. Otherwise only the ARM block is written.
                        if ( pkgFilesWin32.Contains ( "|Win32_Debug|")  && pkgFilesWin32.Contains ( "|Win32_Release|"))
                        {
                            // The debug list is the text between the debug marker and the release
                            // marker. The release list is everything after the release marker.
                            string pkgFilesWin32Debug = pkgFilesWin32.Substring(pkgFilesWin32.IndexOf("|Win32_Debug|")+"|Win32_Debug|".Length);
                            pkgFilesWin32Debug = pkgFilesWin32Debug.Substring(0, pkgFilesWin32Debug.IndexOf("|Win32_Release|"));
                            string pkgFilesWin32Release = pkgFilesWin32.Substring(pkgFilesWin32.IndexOf("|Win32_Release|")+"|Win32_Release|".Length);
                            pkgFilesSpecific = @"ifeq ($(V),Win32_Debug)" + Environment.NewLine + 
                                               @"#Win32_Debug package settings" +  Environment.NewLine +
                                               @"BREWMP_INPUT = " + GetPackageString(pkgFilesWin32Debug) + Environment.NewLine +
                                               @"endif" +  Environment.NewLine + Environment.NewLine +
                                               @"ifeq ($(V),Win32_Release)" +  Environment.NewLine + 
                                               @"#Win32_Release package settings" +  Environment.NewLine +
                                               @"BREWMP_INPUT = " + GetPackageString(pkgFilesWin32Release) + Environment.NewLine + 
                                               @"endif" +  Environment.NewLine + Environment.NewLine;
                                              
                            pkgFilesString += pkgFilesSpecific;                        
                        }

                              
                        // Eg.
                        // BREWMP_INPUT = PackfileBinARMv5tEL/PACKFILE/binmodarmv5tel/dsmap.dli;{PackfileBinARMv5tEL/PACKFILE/dsmap.dli} \
                        //PackfileBinARM/PACKFILE/binmodarm/dsmap.dli;{PackfileBinARM/PACKFILE/dsmap.dli} \

                        pkgFilesSpecific = @"ifneq ($(V_TARGET),Win32)" +  Environment.NewLine + 
                                           @"#Arm package settings"  + Environment.NewLine +
                                           @"BREWMP_INPUT = " + GetPackageString(pkgFilesArm) + Environment.NewLine +
                                           @"endif";
                        
                        // The ARM block applies to every V_TARGET except Win32, so it sits next to
                        // the Win32 variant blocks without overlapping them.
                        pkgFilesString += pkgFilesSpecific;
                        strPackageFilesCondition = pkgFilesString;
                     }
                     else
                     {
                        // Without "|ARM|", the whole argument becomes one unconditional
                        // BREWMP_INPUT list.
                        string pkgFilesString = @"# specifies files to be packaged and installed" + Environment.NewLine +
                                         @"BREWMP_INPUT = " + GetPackageString(_pkgFiles);
                        strPackageFilesCondition = pkgFilesString;
                     }

                     fileContent = fileContent.Replace("[PACKAGE_FILES]", strPackageFilesCondition);
                  }
                  else
                  {
                     // The leading newline is matched together with the placeholder, so no blank
                     // line is left where the package section would have been.
                     fileContent = fileContent.Replace(Environment.NewLine + "[PACKAGE_FILES]", "");
                  }


                  // Stays empty when no "v" argument was given, and [VARIANT_SETTINGS] is then
                  // replaced with nothing.
                  String strVariantSettings = "";
                  if(_variantSettings != null)
                  {
                     
                     // Eg. string s = "Win32_debug?LIBDIRS=\"\"|Win32_Release?LIBDIRS=''|ARM_Debug?LIBDIRS=c:\|ARM_Release?LIBDIRS=c:\";
   
                     foreach ( string s in _variantSettings)
                     {
                        // The variant name is the text before the first '?', or the whole entry
                        // when there is no '?'.
                        string variantName = s;
                        string libDirSettings = "";
                        string definesString = "";
                        if(variantName.Contains("?"))
                           variantName = variantName.Substring(0, variantName.IndexOf("?"));

                        // Cuts out the LIBDIRS section between its '?' and the next '?', then
                        // keeps the text after '='. For example, "Win32_Debug?LIBDIRS=c:\lib;x"
                        // gives "c:\lib;x", which is then written as "$(call _shortname,c:/lib)"
                        // and "x" on continued lines.
                        if(s.Contains("?LIBDIRS"))
                        {
                           // The +1 skips the '?' itself, so a later '?' can be found to end this
                           // section.
                           string variantLibDirs = s.Substring(s.IndexOf("?LIBDIRS")+1);
                           if(variantLibDirs.Contains("?"))
                              variantLibDirs = variantLibDirs.Substring(0, variantLibDirs.IndexOf("?"));

                           variantLibDirs = variantLibDirs.Substring(variantLibDirs.IndexOf("=")+1).Trim();

                           // Empty pieces are dropped, so "LIBDIRS=" with no value adds no LIBDIRS
                           // line for the variant.
                           string[] tempDirs = variantLibDirs.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                           
                           for( int i = 0; i < tempDirs.Length; i++)
                           {
                              if (Path.IsPathRooted(tempDirs[i]))
                              {
                                 libDirSettings += begin + tempDirs[i].Replace("\\", "/") + ")";
                              }
                              else
                              {
                                 libDirSettings += tempDirs[i].Replace("\\", "/");
                              }

                              if (i != tempDirs.Length - 1)
                              {
                                 libDirSettings += " \\" + Environment.NewLine + "\t";
                              }
                           }
                        }

                        // DEFINES are parsed exactly like LIBDIRS, including slash conversion and
                        // _shortname wrapping when an entry looks like a rooted path.
                        if(s.Contains("?DEFINES"))
                        {
                           string variantDefines = s.Substring(s.IndexOf("?DEFINES")+ 1);
                           if(variantDefines.Contains("?"))
                              variantDefines = variantDefines.Substring(0, variantDefines.IndexOf("?"));

                           variantDefines = variantDefines.Substring(variantDefines.IndexOf("=")+1).Trim();
                           string[] tempDefines = variantDefines.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                           for( int i = 0; i < tempDefines.Length; i++)
                           {
                              if (Path.IsPathRooted(tempDefines[i]))
                              {
                                 definesString += begin + tempDefines[i].Replace("\\", "/") + ")";
                              }
                              else
                              {
                                 definesString += tempDefines[i].Replace("\\", "/");
                              }

                              if (i != tempDefines.Length - 1)
                              {
                                 definesString += " \\" + Environment.NewLine + "\t";
                              }
                           }
                        }
                        // Each variant becomes an "ifeq ($(V), name)" block with a comment header.
                        // LIBDIRS and DEFINES lines are appended only when non-empty, and every
                        // block ends with endif and a blank line.
                        String strVariantConditionSpecific = @"#" + variantName + @" settings" + Environment.NewLine +
                                                              @"ifeq ($(V), " + variantName + @")" + Environment.NewLine;
                                                              
                        strVariantSettings += strVariantConditionSpecific;


                        if ( !string.IsNullOrEmpty( libDirSettings) )
                        {
                          strVariantSettings  += @"LIBDIRS+=" + libDirSettings + Environment.NewLine;
                        }
                        if( !string.IsNullOrEmpty ( definesString))
                        {
                           strVariantSettings  += @"DEFINES+=" + definesString + Environment.NewLine;
                        }
                        strVariantSettings += @"endif"  + Environment.NewLine + Environment.NewLine;
                     }

                        // Strips the blank line left after the last block, so the text ends right
                        // after the final endif and its newline.
                        if( strVariantSettings.EndsWith (Environment.NewLine + Environment.NewLine) )
                        {
                           int length = Environment.NewLine.Length + Environment.NewLine.Length;
                           strVariantSettings = strVariantSettings.Substring(0, strVariantSettings.Length - length);
                        }
                     }
                  
                  // Writes the file only after every replacement has succeeded. An existing file
                  // at _makefilePath is overwritten.
                  fileContent  = fileContent.Replace("[VARIANT_SETTINGS]", strVariantSettings);
                  File.WriteAllText(_makefilePath, fileContent);
               }
               catch ( Exception exception )
               {
                  // Only the exception message is shown. Return code 2 separates processing
                  // failures from the missing-path error code 1.
                  Console.Error.WriteLine(exception.Message);
                  return 2;
               }
         return 0;
      }

      /// <summary>
      /// Formats a semicolon-separated package list as a BREWMP_INPUT value. Entries of the form
      /// "source?dest" become "source;{dest}". For example, "a\b.dll?c\d.dll;e.mif" gives
      /// "a/b.dll;{c/d.dll} \", then a newline, then a tab, "e.mif" and a final newline.
      /// </summary>
      private string GetPackageString ( string pkgFiles)
      {
         String packageString = "";
         
         // Leading and trailing ';' are trimmed and empty pieces are skipped, so "a;;b;" yields
         // two entries.
         string rearrangedString = pkgFiles.Trim(';');
         string[] pkgFilesList = rearrangedString.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
         for ( int i = 0; i < pkgFilesList.Length ; i ++)
         {
            if(i > 0) 
            {
               packageString += "\t";
            }
            // The name is trimmed before being wrapped in _shortname when it contains spaces. The
            // destination is tested after trimming but wrapped as written.
            if( pkgFilesList[i].Contains("?"))
            {
               string packageName = pkgFilesList[i].Substring(0, pkgFilesList[i].IndexOf ("?")).Replace("\\","/");
               string packagePath = pkgFilesList[i].Substring(pkgFilesList[i].IndexOf("?") + 1).Replace("\\","/");

               if(packageName.Trim().Contains(" "))
               {
                  packageName = "$(call _shortname," + packageName.Trim() + ")";
               }
               if(packagePath.Trim().Contains(" "))
               {
                  packagePath = "$(call _shortname," + packagePath + ")";
               }

               packageString += packageName + ";{" + packagePath + "}"; 
            }
            else 
            {
               string packageName = pkgFilesList[i].Replace("\\","/").Trim();
               if(packageName.Contains(" "))
               {
                  packageName = "$(call _shortname," + packageName + ")";
               }
               packageString +=  packageName;
            }
            // Every entry except the last gets a line continuation. Every entry, including the
            // last, ends with a newline, so the returned text always ends in one.
            if ( i < pkgFilesList.Length - 1)
            {
               packageString += " \\";
            }
            packageString += Environment.NewLine;   
         }
         
         return packageString;
      }
      /// <summary>
      /// Replaces replaceString with the joined list entries when pathList has any. Otherwise it
      /// replaces the whole removableContent section with nothing, or, for CIFs, with a rule that
      /// copies .mif files into $(V). With removePath set, entries that contain a backslash are
      /// reduced to the bare file name. Callers must pass a non-null list.
      /// </summary>
      private string AddFileListToContent(List<string> pathList, string content, string replaceString, string removableContent, bool removePath, bool isCifContent)
      {
         // An empty list leaves the placeholder text untouched and removes the surrounding section
         // instead.
         if (pathList.Count > 0)
         {
            string pathToFiles = "";
            // Build a huge string of file names with path
            for (int i = 0; i < pathList.Count; i++)
            {
               // Strip extensions if they exist
               if (pathList[i].Contains("."))
               {
                  if (removePath && pathList[i].Contains("\\"))
                  {
                     string fileName = pathList[i].Substring(pathList[i].LastIndexOf("\\") + 1);
                     pathToFiles += fileName.Substring(0, fileName.LastIndexOf("."));
                  }
                  else
                  {
                     // Entries that keep their path lose only the text after the last '.' and get
                     // forward slashes. For example, "c:\proj\foo.cif" becomes "c:/proj/foo"
                     // before the wrapping below.
                     string fileWithPath = pathList[i].Substring(0, pathList[i].LastIndexOf(".")).Replace("\\", "/");
                     //Replace known variables with the qmake specific ones.
                     fileWithPath = fileWithPath.Replace("$(BREWMP_PLATFORM)", "$(BREWMP_PLATFORM_DIR)");
                     fileWithPath = fileWithPath.Replace("${BREWMP_PLATFORM}", "$(BREWMP_PLATFORM_DIR)");
                     fileWithPath = fileWithPath.Replace("$(BREWMPSDK)", "$(BREWMP_PLATFORM_DIR)");
                     fileWithPath = fileWithPath.Replace("${BREWMPSDK}", "$(BREWMP_PLATFORM_DIR)");
                     
                     // Rooted paths and paths with spaces are wrapped, so "c:/proj/foo" becomes
                     // "$(call _shortname,c:/proj/foo)".
                     if (Path.IsPathRooted(fileWithPath) || fileWithPath.Trim().Contains(" "))
                     {
                        fileWithPath = "$(call _shortname," + fileWithPath + ")";
                     }
                     pathToFiles += fileWithPath;
                  }
               }
               else
               {
                  if (removePath && pathList[i].Contains("\\"))
                  {
                     pathToFiles += pathList[i].Substring(pathList[i].LastIndexOf("\\") + 1);
                  }
                  else
                  {
                     pathToFiles += pathList[i].Replace("\\", "/");
                  }
               }

               if (i != pathList.Count - 1)
               {
                  pathToFiles += " \\" + Environment.NewLine + "\t";
               }
            }
            content = content.Replace(replaceString, pathToFiles);
         }
         else if (isCifContent)
         {
            // The replacement text keeps the section's leading newline and adds a pattern rule
            // that copies each .mif into $(V), used when no CIF files are given.
            content = content.Replace(removableContent, Environment.NewLine + "# specifies no mif file should be built:" + Environment.NewLine + "$(V)/%.mif: %.mif" + Environment.NewLine + "\t$(call cp_af,$< $@)" + Environment.NewLine);
         }
         else
         {
            // Removes the section's comment line and variable line in one step, because the whole
            // builder text is the search string.
            content = content.Replace(removableContent, "");
         }
         return content;
      }
      /// <summary>
      /// Builds _vpath as "." plus the directories of C and C++ sources that have a path. Two SDK
      /// source directories come first when there are C++ files. Lua sources add no entries. Every
      /// entry ends with ';'.
      /// </summary>
      public void CalculateVPath()
      {
         // Start with the current directory.
         _vpath = ".;";
         // These two SDK directories are added before the per-file directories, so PathExists
         // later drops any source directory that repeats them exactly.
         if (_cppSrcFileList.Count > 0)
         {
             _vpath += "$(BREWMP_PLATFORM_DIR)" + "/system/src;" + "$(BREWMP_PLATFORM_DIR)" + "/src;";
         }
         //add VPATH handling for C and C++
         UpdateVPath(_cSrcFileList);
         // The C++ directories are appended after the C ones, and PathExists removes duplicates
         // across both lists.
         UpdateVPath(_cppSrcFileList);
         
         //Replace Env variable values with the relative locations in the SDK.
         //Environment variables specificied absolute locations with to diff's etc messed up as they have the network drive. Hence replacing the abs path with a MACRO
         _vpath = _vpath.Replace("$(BREWMPSDK)", "$(BREWMP_PLATFORM_DIR)");
         _vpath = _vpath.Replace("${BREWMPSDK}", "$(BREWMP_PLATFORM_DIR)");
         _vpath = _vpath.Replace("$(BREWMP_PLATFORM)", "$(BREWMP_PLATFORM_DIR)");
         _vpath = _vpath.Replace("${BREWMP_PLATFORM}", "$(BREWMP_PLATFORM_DIR)");
      }

      /// <summary>
      /// Appends the directory of each listed file that contains a backslash, normalised to forward
      /// slashes. Existing files under the BREWMP_PLATFORM environment directory are rebased onto
      /// $(BREWMP_PLATFORM_DIR). Rooted paths with spaces use the Windows short path, and relative
      /// paths with spaces are wrapped in _shortname. Missing files are kept only when they start
      /// with an SDK variable.
      /// </summary>
      public void UpdateVPath(List<string> fileList)
      {
         string userDir = _makefilePath.Substring(0, _makefilePath.LastIndexOf("\\") + 1);


         string envVariable = Environment.GetEnvironmentVariable("BREWMP_PLATFORM");
         string newPath = "";
         foreach (string file in fileList)
         {
            // Only worry about files with path in their name.
            if (file.Contains("\\"))
            {
               // Each branch below assigns newPath, so a value from the previous file never
               // carries over.
               if (File.Exists(file))
               {
                  if ( Path.IsPathRooted(file) )
                  {
                    // The prefix comparison ignores case. For example, with BREWMP_PLATFORM set to
                    // "C:\BrewMP", "c:\brewmp\src\a.c" gives "$(BREWMP_PLATFORM_DIR)\src", which
                    // becomes "$(BREWMP_PLATFORM_DIR)/src" further down.
                    if(!string.IsNullOrEmpty(envVariable) && file.ToLower().StartsWith(envVariable.ToLower()))
                    {
                      newPath = "$(BREWMP_PLATFORM_DIR)" + file.Substring(envVariable.Length);
                      if ( newPath.Contains("\\"))
                      {
                        newPath = newPath.Substring(0, newPath.LastIndexOf("\\"));
                      }
                        }
                     else if( file.Trim().Contains(" "))
                     {
                        // The short path is requested into a 255-character buffer, and only its
                        // directory part is kept.
                        StringBuilder shortBuilder = new StringBuilder(255);
                        MakefileGenerator.GetShortPathName(file, shortBuilder, shortBuilder.Capacity);
                        newPath = shortBuilder.ToString();
                        if ( newPath.Contains("\\"))
                        {
                          newPath = newPath.Substring(0, newPath.LastIndexOf("\\"));
                        }
                     }
                     else
                     {
                       newPath = file;   
                       
                       if (newPath.Contains("\\"))
                       {
                        newPath = newPath.Substring(0, newPath.LastIndexOf("\\"));
                       }
                     }
                  }
                  else if (file.Trim().Contains(" "))
                  {
                     // The wrapper is closed after the file name is cut off. For example, "my
                     // src\a.c" gives "$(call _shortname,my src)".
                     newPath = "$(call _shortname," + file;
                     if (newPath.Contains("\\"))
                     {
                        newPath = newPath.Substring(0, newPath.LastIndexOf("\\"));
                     }
                     newPath += ")";
                  }
                  else
                  {
                     newPath = file;
                     if (newPath.Contains("\\"))
                     {
                        newPath = newPath.Substring(0, newPath.LastIndexOf("\\"));
                     }
                  }
               }
               else
               {
                  // A missing file is still accepted when it starts with one of the four SDK
                  // variable forms, and the variable is rewritten to $(BREWMP_PLATFORM_DIR).
                  if (file.ToUpper().StartsWith("$(BREWMPSDK)"))
                  {
                     newPath = file.Replace("$(BREWMPSDK)", "$(BREWMP_PLATFORM_DIR)");
                  }
                  else if (file.ToUpper().StartsWith("${BREWMPSDK}"))
                  {
                     newPath = file.Replace("${BREWMPSDK}", "$(BREWMP_PLATFORM_DIR)");
                  }
                  else if (file.ToUpper().StartsWith("$(BREWMP_PLATFORM)"))
                  {
                     newPath = file.Replace("$(BREWMP_PLATFORM)", "$(BREWMP_PLATFORM_DIR)");
                  }
                  else if( file.ToUpper().StartsWith("${BREWMP_PLATFORM}"))
                  {
                     newPath = file.Replace("${BREWMP_PLATFORM}", "$(BREWMP_PLATFORM_DIR)");
                  }
                  else
                  {
                     // Any other missing file only prints a warning with its name, and its
                     // directory is not added.
                     string errorString = Resources.W_FileNotFound;
                     Console.WriteLine(errorString + file);
                     newPath = "";
                  }
                  if (newPath.Contains("\\"))
                  {
                     newPath = newPath.Substring(0, newPath.LastIndexOf("\\"));
                  }
               }

               // An empty result is skipped. Anything else is added only if the same directory is
               // not already an entry, ignoring case.
               if (newPath != "")
               {
                  newPath = newPath.Replace("\\", "/");
                  // Update the vpath string.
                  if (!PathExists(_vpath, newPath))
                  {
                     _vpath += newPath + ";";
                  }
               }
            }
         }
      }
      /// <summary>
      /// True only when path equals one whole ';'-separated entry of referenceString, ignoring
      /// case. For example, "src" is not found in ".;src/a;" even though it appears there as a
      /// substring.
      /// </summary>
      public bool PathExists(string referenceString, string path)
      {
         // The substring test is a quick pre-check; the exact entry comparison below makes the
         // final decision.
         if (referenceString.ToUpper().Contains(path.ToUpper()))
         {
            string[] paths = referenceString.Split(';');

            foreach (string p in paths)
            {
               if (p.ToUpper() == path.ToUpper())
                  return true;
            }
         }
         return false;
      }
   }
}
