/*
 * Turns command-line arguments into a flag-to-value map, where each token starting with a dash
 * opens a flag and the next plain token becomes its value.
 */
using System;
using System.Collections.Generic;

namespace ConfigUpdateTool
{
    public class InputParams
    {
        private Dictionary<string, string> nv_ = new Dictionary<string, string>();

        public InputParams() { }

        private void ParseByRegex()
        {
        }

        public static InputParams Parse(string[] args)
        {
            InputParams input = new InputParams();
            input.ParseParams(args);
            return input;
        }

        public Dictionary<string, string> ParamNV { get { return nv_; } }

        public bool Contains(string param)
        { 
            return nv_.ContainsKey(param); 
        }

        private void ParseParams(string[] args)
        {
            string paramKey = string.Empty;
            // Example: "-f a.xml -v -x /r" gives -f=a.xml, -v="" and -x=/r. A repeated flag keeps
            // its last value, and any value beginning with a dash is read as a new flag.
            foreach(string arg in args)
            {
                if (arg.StartsWith("-"))
                {
                    paramKey = arg;
                    nv_[paramKey] = string.Empty;
                }
                else
                {
                    // A value with no open flag, such as the first token or a second value in a
                    // row, is rejected.
                    if (paramKey == string.Empty)
                    {
                        throw new ConfigUpdateToolException(string.Format("Incorrect format. Parameter value: {0}", arg));
                    }

                    nv_[paramKey] = arg;
                    paramKey = string.Empty;
                }
            }
        }
    }
}
