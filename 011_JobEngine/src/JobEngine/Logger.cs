/*
 * Holds the shared log4net logger used across the job engine; SetInstance swaps it for another
 * ILog and rejects null.
 */
using System;
using log4net;
namespace AlmeZo.CALLEDOR.JobEngine
{
   
    internal class Logger
    {
        private static ILog s_instance  = LogManager.GetLogger(typeof(Logger));

       public static ILog Instance
       {
            get
            {
                return s_instance; 
            }
        }

        public static void SetInstance(ILog logger)
        {
            if (logger == null)
                throw new ArgumentNullException();

            s_instance = logger;
        }
    }
}
