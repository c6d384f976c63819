using System;
using System.Linq;
using System.Text.RegularExpressions;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using NLog.Targets.Wrappers;

namespace NlogUtils
{
    /// <summary>
    /// Changes the running NLog configuration: network log targets that the admin API adds and
    /// removes by host and port, and the switches that quiet the console or every non-file target.
    /// </summary>
    public static class NlogUtils
    {
        /// <summary>A layout "CopyFromTarget:name" takes the layout of the configured target of that name.</summary>
        private const string CopyFromTargetPrefix = "CopyFromTarget:";
        private static readonly object _sync = new object();

        public static void AddUdpNetworkTarget(string host, int port, LogLevel level, string layout)
        {
            lock (_sync)
            {
                var config = LogManager.Configuration ?? new LoggingConfiguration();
                Layout targetLayout = layout;
                if (layout.StartsWith(CopyFromTargetPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    string sourceName = layout.Substring(CopyFromTargetPrefix.Length);
                    var source = Unwrap(config.FindTargetByName(sourceName)) as TargetWithLayout;
                    if (source == null)
                    {
                        throw new ArgumentException(string.Format("No target '{0}' with a layout to copy", sourceName));
                    }
                    targetLayout = source.Layout;
                }
                var target = new NetworkTarget { Address = string.Format("udp://{0}:{1}", host, port), Layout = targetLayout };
                ReplaceTarget(config, "udp:" + host + ":" + port, target, level);
            }
        }

        public static void AddLog4jTarget(string host, int port, LogLevel level)
        {
            lock (_sync)
            {
                var target = new NLogViewerTarget { Address = string.Format("udp://{0}:{1}", host, port) };
                ReplaceTarget(LogManager.Configuration ?? new LoggingConfiguration(), "log4j:" + host + ":" + port, target, level);
            }
        }

        /// <summary>Removes the UDP and the log4j target of this host and port, whichever exist.</summary>
        public static void RemoveUdpNetworkTarget(string host, int port)
        {
            lock (_sync)
            {
                var config = LogManager.Configuration;
                if (config == null)
                    return;
                ReplaceTarget(config, "udp:" + host + ":" + port, null, null);
                ReplaceTarget(config, "log4j:" + host + ":" + port, null, null);
            }
        }

        /// <summary>Leaves only file targets (bare or wrapped) in the logging rules.</summary>
        public static void DisableNonFileLogging()
        {
            lock (_sync)
            {
                var config = LogManager.Configuration;
                if (config == null)
                    return;
                foreach (var rule in config.LoggingRules)
                {
                    foreach (var target in rule.Targets.Where(t => !(Unwrap(t) is FileTarget)).ToList())
                        rule.Targets.Remove(target);
                }
                LogManager.ReconfigExistingLoggers();
            }
        }

        /// <summary>Turns the level off in every rule that writes to a target whose name matches the regex.</summary>
        public static void DisableLogLevel(LogLevel level, string targetNamePattern)
        {
            lock (_sync)
            {
                var config = LogManager.Configuration;
                if (config == null)
                    return;
                foreach (var rule in config.LoggingRules)
                {
                    if (rule.Targets.Any(t => t.Name != null && Regex.IsMatch(t.Name, targetNamePattern)))
                        rule.DisableLoggingForLevel(level);
                }
                LogManager.ReconfigExistingLoggers();
            }
        }

        /// <summary>
        /// Takes the target of this name and its rules out of the configuration, then adds the new
        /// target (when given) with a rule for all loggers from the level up.
        /// </summary>
        private static void ReplaceTarget(LoggingConfiguration config, string name, Target target, LogLevel level)
        {
            var old = config.FindTargetByName(name);
            if (old != null)
            {
                foreach (var rule in config.LoggingRules.Where(r => r.Targets.Contains(old)).ToList())
                    config.LoggingRules.Remove(rule);
                config.RemoveTarget(name);
            }
            if (target != null)
            {
                target.Name = name;
                config.AddTarget(target);
                config.LoggingRules.Add(new LoggingRule("*", level, target));
            }
            if (LogManager.Configuration != config)
                LogManager.Configuration = config;
            else
                LogManager.ReconfigExistingLoggers();
            if (old != null)
                old.Dispose();
        }

        private static Target Unwrap(Target target)
        {
            while (target is WrapperTargetBase)
                target = ((WrapperTargetBase)target).WrappedTarget;
            return target;
        }
    }
}
