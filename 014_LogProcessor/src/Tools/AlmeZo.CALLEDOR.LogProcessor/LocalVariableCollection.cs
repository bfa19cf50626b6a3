/*
 * A string-to-string dictionary that adds nothing beyond Dictionary itself.
 */
using System.Collections.Generic;

namespace AlmeZo.CALLEDOR.LogProcessor.InsertAction
{
    public class LocalVariableCollection : Dictionary<string, string> 
    {
        public LocalVariableCollection()
        {
        }
    }
}
