/*
 * Exposes one shared log4net logger named Logger; the static constructor loads log4net settings
 * from the application config before first use.
 */
using log4net;
using log4net.Config;
using log4net.Core;
using log4net.Appender;

namespace AlmeZo.CALLEDOR.SPSTool
{
    internal class Logger
    {
        private static ILog s_logger;
        
        static Logger()
        {
            XmlConfigurator.Configure();
            s_logger = LogManager.GetLogger("Logger");
        }

        public static ILog Instance
        {
            get
            {
                return s_logger;
            }
        }
    }
}
