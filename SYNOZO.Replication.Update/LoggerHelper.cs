/*
 * Static wrapper around log4net that makes sure logging is configured once, then forwards each
 * message at the Info, Warn, Debug or Error level. Every method fetches the same logger, keyed by
 * this class, so all entries carry this class's name, not the caller's.
 */
using System;
using log4net;
using log4net.Config;

namespace SYNOZO.Replication.Update
{
    public class LoggerHelper
    {
        /// <summary>
        /// Runs before the first call to any method, so configuration happens before anything is
        /// logged. It is skipped if the repository was already configured elsewhere.
        /// </summary>
        static LoggerHelper()
        {

            if (!LogManager.GetRepository().Configured)
            {
                  // With no arguments, this reads the log4net section of the application's config
                  // file.
                  XmlConfigurator.Configure();   
            }
        }
        
        /// <summary>
        /// Overloads taking an Exception pass it to log4net, which records it with the message.
        /// </summary>
        public static void Info(object message,Exception e)
        {
            // The logger is looked up again on every call rather than held in a field.
            ILog logger = LogManager.GetLogger(typeof(LoggerHelper));
            logger.Info(message,e);
        }
        public static void Info(object message)
        {
            ILog logger = LogManager.GetLogger(typeof(LoggerHelper));
             
            logger.Info(message);
        }
        public static void Warn(object message,Exception e)
        {
            ILog logger = LogManager.GetLogger(typeof(LoggerHelper));
            logger.Warn(message, e);
        }
        public static void Warn(object message)
        {
            ILog logger = LogManager.GetLogger(typeof(LoggerHelper));
            logger.Warn(message);
        }
        public static void Debug(object message,Exception e)
        {
            ILog logger = LogManager.GetLogger(typeof(LoggerHelper));
            logger.Debug(message, e);
        }
        public static void Debug(object message)
        {
            ILog logger = LogManager.GetLogger(typeof(LoggerHelper));
            logger.Debug(message);
        }
        public static void Error(object message,Exception e)
        {
            ILog logger = LogManager.GetLogger(typeof(LoggerHelper));
            logger.Error(message, e);
        }
        public static void Error(object message)
        {
            ILog logger = LogManager.GetLogger(typeof(LoggerHelper));
            logger.Error(message);
        }
    }
}
