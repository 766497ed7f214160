/*
 * Static front for log4net. Every call fetches the logger named after LoggerHelper and forwards
 * the message, and the exception if given, at Info, Warn, Debug or Error level. Because the logger
 * is always the same one, entries carry LoggerHelper's name rather than the caller's. Whether a
 * level is actually written depends on the log4net configuration.
 */
using log4net;
using log4net.Config;
using System;
namespace SYNOZO.Replication.Utility
{
    /// <summary>
    /// 日志管理类
    /// </summary>
    public class LoggerHelper
    {
        /// <summary>
        /// Runs once, before the first use of the class; the application's configuration file is
        /// loaded only if the default repository is not configured yet, so an earlier setup is not
        /// replaced.
        /// </summary>
        static LoggerHelper()
        {
            if (!LogManager.GetRepository().Configured)
            {
                XmlConfigurator.Configure();
            }
        }
        /// <summary>      
        /// 记录信息日志
        /// </summary>      
        /// <param name="message">日志信息</param> 
        /// <param name="e"></param>
        public static void Info(object message, Exception e)
        {
            // log4net hands back the same logger for the same name, so fetching it on each call
            // does not build a new logger every time.
            var logInfo = LogManager.GetLogger(typeof(LoggerHelper));
            logInfo.Info(message, e);
        }
        /// <summary>      
        /// 记录信息日志
        /// </summary>      
        /// <param name="message">日志信息</param> 
        public static void Info(object message)
        {
            var logInfo = LogManager.GetLogger(typeof(LoggerHelper));
            logInfo.Info(message);
        }
        /// <summary>      
        /// 记录警告异常日志
        /// </summary>      
        /// <param name="message">日志信息</param> 
        /// <param name="e">e</param> 
        public static void Warn(object message, Exception e)
        {
            var logInfo = LogManager.GetLogger(typeof(LoggerHelper));
            logInfo.Warn(message, e);
        }
        /// <summary>      
        /// 记录警告信息日志
        /// </summary>      
        /// <param name="message">日志信息</param> 
        public static void Warn(object message)
        {
            var logInfo = LogManager.GetLogger(typeof(LoggerHelper));
            logInfo.Warn(message);
        }
        /// <summary>      
        /// 记录调试日志
        /// </summary>      
        /// <param name="message">日志信息</param> 
        /// <param name="e">e</param> 
        public static void Debug(object message, Exception e)
        {
            var logInfo = LogManager.GetLogger(typeof(LoggerHelper));
            logInfo.Debug(message, e);
        }
        /// <summary>      
        /// 记录调试日志
        /// </summary>      
        /// <param name="message">日志信息</param> 
        public static void Debug(object message)
        {
            var logInfo = LogManager.GetLogger(typeof(LoggerHelper));
            logInfo.Debug(message);
        }
        /// <summary>      
        /// 记录错误信息日志
        /// </summary>      
        /// <param name="message">日志信息</param>   
        /// <param name="e">e</param> 
        public static void Error(object message, Exception e)
        {
            var logInfo = LogManager.GetLogger(typeof(LoggerHelper));
            // The exception is passed apart from the message, so appenders can render its type and
            // stack trace after the text.
            logInfo.Error(message, e);
        }
        /// <summary>      
        /// 记录错误信息日志
        /// </summary>      
        /// <param name="message">日志信息</param> 
        public static void Error(object message)
        {
            var logInfo = LogManager.GetLogger(typeof(LoggerHelper));
            logInfo.Error(message);
        }
    }
}
