namespace MakefileGenerator
{
   using System;
   using System.Text.RegularExpressions;
   using System.Collections.Specialized;

   public class CommandArguments
   {
      private StringDictionary parameters;

      public CommandArguments(string[] args)
      {
         parameters = new StringDictionary();
         // The pattern matches a leading "-", "--" or "/". Because of the anchor, Split gives one
         // part for a bare value, or two parts (an empty prefix and the name) for a switch.
         Regex spliter = new Regex(@"^-{1,2}|^/",
        	    RegexOptions.IgnoreCase | RegexOptions.Compiled);

         // This strips at most one quote from each end, so "'x'" becomes x.
         Regex remover = new Regex(@"^['""]?(.*?)['""]?$",
        	    RegexOptions.IgnoreCase | RegexOptions.Compiled);

         string parameter = null;
         string[] parts;

         // Valid parameters forms:
         // {-,/,--}param( ((",')value(",')))
         // Examples: -param1 value1 --param2 /param3 "value3"
         foreach(string txt in args)
         {
            // Look for new parameters (-,/ or --)
            parts = spliter.Split(txt, 3);

            switch(parts.Length)
            {
               // Found a value (for the last parameter found (space separator))
               case 1:
                  if(parameter != null)
                  {
                     // The first value given for a name wins, and later repeats are dropped.
                     if(!parameters.ContainsKey(parameter))
                     {
                        parts[0] = remover.Replace(parts[0], "$1");
                        parameters.Add(parameter, parts[0]);
                     }
                     parameter = null;
                  }
                  // else Error: no parameter waiting for a value (skipped)
                  break;

               // Found just a parameter
               case 2:
                  // The last parameter is still waiting. With no value, set it to true.
                  if(parameter != null)
                  {
                     if(!parameters.ContainsKey(parameter))
                     {
                        // A switch followed directly by another switch is stored as the string
                        // "true".
                        parameters.Add(parameter, "true");
                     }
                  }
                  parameter = parts[1];
                  break;

               // Parameter with enclosed value
               case 3:
                  // The last parameter is still waiting. With no value, set it to true.
                  if(parameter != null)
                  {
                     if(!parameters.ContainsKey(parameter))
                     {
                        parameters.Add(parameter, "true");
                     }
                  }

                  parameter = parts[1];

                  break;
            }
         }

         // In case a parameter is still waiting
         if(parameter != null)
         {
            if(!parameters.ContainsKey(parameter))
            {
               parameters.Add(parameter, "true");
            }
         }
      }

      public string this[string param]
      {
         get
         {
            // StringDictionary keys ignore case, so "-D" and "-d" are the same option. An absent
            // option returns null.
            return(parameters[param]);
         }
      }

      public int Count
      {
         get
         {
            return parameters.Count;
         }
      }
   }
}
