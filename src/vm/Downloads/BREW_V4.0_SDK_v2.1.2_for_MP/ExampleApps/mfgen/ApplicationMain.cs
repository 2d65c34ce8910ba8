using System;


/***********************************************************************
 * ApplicationMain.cs
 *
 * Entry point for MFGEN.
 */
namespace MakefileGenerator
{
   /// <summary>
   /// Entry point for the MakefileGenerator program.
   /// </summary>
   class ApplicationMain
   {
      /// <summary>
      /// Generates a project specific Makefile for BREW MP Srvc App.
      /// </summary>
      /// <param name="args">Command line parameters</param>
      /// <returns>Exit code</returns>
      static int Main(string[] args)
      {
         // Parsing never fails. Missing options only show up as null lookups, which ReportError
         // checks next.
         CommandArguments commandArgs = new CommandArguments(args);
         string errorString = null;
         // A non-null result means a mandatory option is missing or the target is invalid. The
         // process then exits with 1 before any file is read.
         if((errorString = ReportError(commandArgs)) != null)
         {
            Console.WriteLine(errorString);
            return 1;
         }

         MakefileGenerator makefileGenerator = new MakefileGenerator(commandArgs);
         return makefileGenerator.GenerateMakefile();
      }

      // Checks for mandatory arguments.
      public static string ReportError(CommandArguments commandArgs)
      {
         string errorString = null;

         // The checks run in this fixed order, so only the first missing option is reported even
         // when several are absent.
         if(commandArgs["d"] == null)
         {   
            errorString = Resources.E_IncludeDirsNotSpecified;
         }
         else if(commandArgs["f"] == null)
         {
            errorString = Resources.E_SrcFilesNotSpecified;
         }
         else if(commandArgs["m"] == null)
         {
            errorString = Resources.E_MakfilePathNotSpecified;
         }
         else if(commandArgs["t"] == null)
         {
            errorString = Resources.E_TargetNotSpecified;
         }
         else if(!commandArgs["t"].ToUpper().EndsWith(".MOD")
            && !commandArgs["t"].ToUpper().EndsWith(".MOD1")
            && !commandArgs["t"].ToUpper().EndsWith(".LUA")
            )
         {
            // The suffix test ignores case, so "App.Mod" passes. These three suffixes are the same
            // ones ChooseTemplateFile maps to templates.
            errorString = Resources.E_InvalidTargetSpecified;
         }
         return errorString;
      }

      /// <summary>
      /// Prints input parameters.
      /// </summary>
      /// <param name="cmdArgs">Data structure containing command args.</param>
      /// <param name="param">Input parameter.</param>
      /// <returns>void</returns>
      public static void PrintArgument(CommandArguments cmdArgs, string param)
      {
         if( cmdArgs[param] != null )
            Console.WriteLine(param + " = " + cmdArgs[param]);
         else
         {
            string str = param + Resources.ParamNotDefined;
            Console.Error.WriteLine(str);
         }
      }
   }
}
