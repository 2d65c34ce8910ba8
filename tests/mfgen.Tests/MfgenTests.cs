/*
 * Runs the makefile generator end to end against a throwaway folder. The constructor makes a fresh
 * temporary folder current and Dispose removes it. Run calls the program's entry point with
 * Console output captured into _output, and the tests check the exit code, the text of the written
 * Makefile or the captured messages. Generate wraps Run with the include, source, makefile and
 * target options that most tests share, and it asserts a zero exit code. The last test builds
 * CommandArguments directly to check how it parses option prefixes, quotes, repeats and bare
 * flags.
 */
using System;
using System.IO;
using Xunit;

// The tests change the current folder and Console's writers.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MakefileGenerator.Tests
{
   /// <summary>
   /// Runs mfgen as its command line does, in a folder of the test's own.
   /// </summary>
   public class MfgenTests : IDisposable
   {
      /// <summary>
      /// The folder that was current before the test, restored in Dispose so the runner is not left
      /// inside the deleted work folder.
      /// </summary>
      private readonly string _previousDir;
      private readonly string _workDir;
      /// <summary>
      /// Holds everything written to standard output and error by the latest Run, and each call
      /// overwrites it.
      /// </summary>
      private string _output;

      public MfgenTests()
      {
         _previousDir = Directory.GetCurrentDirectory();
         // Each test instance gets its own new subfolder, so relative paths such as Makefile and
         // src never meet another test's files.
         _workDir = Directory.CreateTempSubdirectory("mfgen").FullName;
         Directory.SetCurrentDirectory(_workDir);
      }

      public void Dispose()
      {
         Directory.SetCurrentDirectory(_previousDir);
         // Deletes recursively, so the Makefile and any files a test wrote go with the folder, and
         // this runs only after the current folder has been switched back.
         Directory.Delete(_workDir, true);
      }

      private int Run(params string[] args)
      {
         // Both writers are saved so the finally block can restore them even when the entry point
         // throws.
         TextWriter previousOut = Console.Out;
         TextWriter previousError = Console.Error;
         StringWriter writer = new StringWriter();
         Console.SetOut(writer);
         // Out and Error share one writer, so messages from both streams land in _output in the
         // order they were written.
         Console.SetError(writer);
         try
         {
            // Invokes the program's Main by reflection on the assembly that holds
            // CommandArguments, passing args as its single string[] parameter, and the result is
            // cast to int as the exit code.
            return (int)typeof(CommandArguments).Assembly.EntryPoint.Invoke(null, new object[] { args });
         }
         finally
         {
            Console.SetOut(previousOut);
            Console.SetError(previousError);
            // Read in finally, after restoring the writers, so whatever was printed is kept even
            // when Invoke throws.
            _output = writer.ToString();
         }
      }

      private string Generate(string sources, string target, params string[] more)
      {
         // Extra options follow the shared ones, so Generate("app.c", "app.mod", "-p", "x") passes
         // ten arguments ending in -p x.
         string[] args = { "-d", "inc", "-f", sources, "-m", "Makefile", "-t", target };
         Assert.Equal(0, Run([.. args, .. more]));
         string makefile = File.ReadAllText("Makefile");
         Assert.DoesNotContain("[", makefile);
         return makefile;
      }

      [Fact]
      public void ModTargetFillsModMakefile()
      {
         // The expected lines show backslashes turned into forward slashes, $(BREWMPSDK) rewritten
         // as $(BREWMP_PLATFORM_DIR), and the module named from the target lowercased without
         // extension, App.mod giving app.
         Assert.Equal(0, Run("-d", @"inc;$(BREWMPSDK)\inc", "-f", @"app.c;src\util.c;main.cpp;app.idl;app.cif;app.car",
            "-l", @"lib\net.lib", "-m", "Makefile", "-t", "App.mod"));
         string makefile = File.ReadAllText("Makefile");

         Assert.Contains("MODULE = app\nMODULE_TYPE = mod\n", makefile);
         Assert.Contains("INCDIRS := inc \\\n\t$(BREWMP_PLATFORM_DIR)/inc\n", makefile);
         Assert.Contains("app_C_SRCS = app \\\n\tutil\n", makefile);
         Assert.Contains("app_CPP_SRCS = main\n", makefile);
         Assert.Contains("app_IDLS = app\n", makefile);
         Assert.Contains("app_CIFS = app\n", makefile);
         Assert.Contains("app_CARS = app\n", makefile);
         Assert.Contains("app_LIBS = lib/net\n", makefile);
         Assert.Contains("app_C_SRCS +=mod_malloc\n", makefile);
         Assert.DoesNotContain("[", makefile);
      }

      [Fact]
      public void Mod1TargetFillsMod1Makefile()
      {
         string makefile = Generate("lib.cpp", "Lib.mod1");

         Assert.Contains("MODULE_TYPE = mod1\n", makefile);
         Assert.Contains("lib_C_SRCS +=mod1_malloc\n", makefile);
      }

      [Fact]
      public void LuaTargetFillsLuaMakefile()
      {
         string makefile = Generate("main.lua;util.lua", "Script.lua");

         Assert.Contains("MODULE_TYPE = lua\n", makefile);
         Assert.Contains("script_LUA_SRCS = main \\\n\tutil\n", makefile);
      }

      [Fact]
      public void PackageFilesGoToBrewmpInput()
      {
         string makefile = Generate("app.c", "app.mod", "-p", @"app.mif;my app.bar");
         Assert.Contains("# specifies files to be packaged and installed\nBREWMP_INPUT = app.mif \\\n\t$(call _shortname,my app.bar)\n", makefile);

         // A value starting with '|' alternates variant names and file lists, and the ARM entry's
         // '?' appears in the output as ';' with the second path in braces.
         makefile = Generate("app.c", "app.mod", "-p", @"|Win32_Debug|debug.mif|Win32_Release|release.mif|ARM|bin\arm\app.dli?pkg\app.dli");
         Assert.Contains("ifeq ($(V),Win32_Debug)\n#Win32_Debug package settings\nBREWMP_INPUT = debug.mif\n", makefile);
         Assert.Contains("ifeq ($(V),Win32_Release)\n#Win32_Release package settings\nBREWMP_INPUT = release.mif\n", makefile);
         Assert.Contains("ifneq ($(V_TARGET),Win32)\n#Arm package settings\nBREWMP_INPUT = bin/arm/app.dli;{pkg/app.dli}\n", makefile);
      }

      [Fact]
      public void VariantSettingsGiveLibDirsAndDefines()
      {
         // Each variant carries ?KEY=value parts, and a ';' inside DEFINES splits the values onto
         // backslash-continued lines.
         string makefile = Generate("app.c", "app.mod", "-v", @"|Win32_Debug?LIBDIRS=lib\debug?DEFINES=DEBUG;TRACE|ARM_Release?DEFINES=NDEBUG|");

         Assert.Contains("#Win32_Debug settings\nifeq ($(V), Win32_Debug)\nLIBDIRS+=lib/debug\nDEFINES+=DEBUG \\\n\tTRACE\nendif\n", makefile);
         Assert.Contains("#ARM_Release settings\nifeq ($(V), ARM_Release)\nDEFINES+=NDEBUG\nendif", makefile);
      }

      [Fact]
      public void VPathHoldsSdkSourceFoldersAndWarnsOfMissingFiles()
      {
         // A rooted source that exists, with no SDK folder set, keeps its own folder.
         Environment.SetEnvironmentVariable("BREWMP_PLATFORM", null);
         File.WriteAllText(@"src\x.c", "");
         // Mixes an SDK-relative path, a relative file that does not exist and an absolute path
         // built from _workDir.
         string makefile = Generate(@"$(BREWMPSDK)\samples\app.c;lib\missing.c;" + _workDir + @"/src\x.c", "app.mod");

         Assert.Contains("VPATH += . \\\n\t$(BREWMP_PLATFORM_DIR)/samples \\\n\t" + _workDir + "/src\n", makefile);
         Assert.Contains(@"File not found: lib\missing.c", _output);
      }

      [Theory]
      [InlineData("You must specify the list of include directories.", "-f", "a.c", "-m", "Makefile", "-t", "a.mod")]
      [InlineData("You must specify the list of source files.", "-d", "inc", "-m", "Makefile", "-t", "a.mod")]
      [InlineData("You must specify the path of the makefile to be generated.", "-d", "inc", "-f", "a.c", "-t", "a.mod")]
      [InlineData("You must specify a mod or a lua target name.", "-d", "inc", "-f", "a.c", "-m", "Makefile")]
      [InlineData("Please specify  a .mod or a .mod1 or a .lua File.", "-d", "inc", "-f", "a.c", "-m", "Makefile", "-t", "a.lib")]
      public void ArgumentErrorsGiveTheirMessage(string message, params string[] args)
      {
         // An argument error gives exit code 1, and no Makefile may be created.
         Assert.Equal(1, Run(args));
         Assert.Contains(message, _output);
         Assert.False(File.Exists("Makefile"));
      }

      [Fact]
      public void ListsNotGivenLeaveNoBlock()
      {
         string makefile = Generate("app.c", "app.mod");

         Assert.DoesNotContain("_CPP_SRCS", makefile);
         Assert.DoesNotContain("_LUA_SRCS", makefile);
         Assert.DoesNotContain("_IDLS", makefile);
         Assert.DoesNotContain("_CARS", makefile);
         Assert.DoesNotContain("_LIBS", makefile);
         Assert.DoesNotContain("_malloc", makefile);
         Assert.DoesNotContain("BREWMP_INPUT", makefile);
         // Without -p, the generator emits a rule that keeps the mif from being built.
         Assert.Contains("# specifies no mif file should be built:\n$(V)/%.mif: %.mif\n", makefile);
      }

      [Fact]
      public void MakefileThatCannotBeWrittenGivesExitCode2()
      {
         // The folder named missing does not exist inside the fresh work folder, so writing the
         // Makefile fails, and the path shows up in the message.
         Assert.Equal(2, Run("-d", "inc", "-f", "a.c", "-m", "missing/Makefile", "-t", "a.mod"));
         Assert.Contains("missing/Makefile", _output);
      }

      [Fact]
      public void CommandArgumentsReadEachForm()
      {
         // A key may start with '-', '--' or '/', and surrounding quotes are stripped from values.
         // A key followed by another key (-x) or ending the list (-y) reads as "true", and for the
         // repeated -d the first value is kept.
         CommandArguments args = new CommandArguments(new[] { "-d", "'inc'", "--f", "\"a.c\"", "/m", "Makefile", "-x", "-d", "other", "-y" });

         Assert.Equal("inc", args["d"]);
         Assert.Equal("a.c", args["f"]);
         Assert.Equal("Makefile", args["m"]);
         Assert.Equal("true", args["x"]);
         Assert.Equal("true", args["y"]);
         // A key that was never given yields null rather than throwing.
         Assert.Null(args["t"]);
      }
   }
}
