/*
 * Command-line entry point that parses the arguments, opens the file named by -f, replaces the
 * text at -x with -v and/or appends the -a fragment under -x, then saves. Parse errors are
 * reported as invalid parameters. Any failure during the update, including a missing -f or -x key,
 * is caught by the inner handler and printed as an error.
 */
using System;

namespace ConfigUpdateTool
{
    class Program
    {
        private static string Help()
        {
            string help = "ConfigUpdateTool.exe -f fileName -x xpath -v value -a addedElement"+
                          "";
            return help;
        }

        // Parameters :
        // [-f fileName | -x xpath | -v value | -a addedElement ]*
        static void Main(string[] args)
        {
            try
            {
                InputParams input = InputParams.Parse(args);

                try
                {
                    ConfigUpdator configupdator = new ConfigUpdator();
                    configupdator.ConfigFile = input.ParamNV["-f"];
                    if (input.Contains("-v"))
                    {
                        // When both -v and -a are given, the node at -x is first given the new
                        // text and then receives the appended fragment.
                        configupdator.FindAndReplace(input.ParamNV["-x"], input.ParamNV["-v"]);
                    }

                    if (input.Contains("-a"))
                    {
                        configupdator.AddElement(input.ParamNV["-x"], input.ParamNV["-a"]);
                    }

                    configupdator.Save();
                }
                catch (Exception ep)
                {
                    Console.WriteLine("Error: {0}", ep.Message);
                }
            }
            catch (ConfigUpdateToolException epar)
            {
                Console.WriteLine("Invalid parameter: {0}", epar.Message);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: {0}", ex.Message);
            }
        }
    }
}
