/*
 * Plain field holders for the checker's findings and for the facts gathered about each script
 * function and trigger. They carry no logic, and every string field starts empty rather than null,
 * so readers can test Length without checking for null first.
 */
using System;
using System.Collections.Generic;

namespace War3MapCheck
{
    internal class Finding
    {
        public double Rate;
        public int Line;
        public string Category = "";
        public string Severity = "";
        public string Title = "";
        public string TriggerVar = "";
        public string TriggerKey = "";
        public string Events = "";
        public string FuncName = "";
        public string Evidence = "";
        public string Advice = "";
        public string ExemptRule = "";
        public string Kind = "";
    }

    internal class FuncInfo
    {
        public int Start;
        public int End;
        public bool HasSelfRecursion;
        public string Name = "";
        public List<string> Body = new List<string>();
        /// <summary>
        /// These name sets compare ordinally, so names that differ only in letter case stay
        /// separate entries.
        /// </summary>
        public HashSet<string> Calls = new HashSet<string>(StringComparer.Ordinal);
        public HashSet<string> TimerChildren = new HashSet<string>(StringComparer.Ordinal);
        public HashSet<string> ExecTriggers = new HashSet<string>(StringComparer.Ordinal);
        public Dictionary<string, int> C = new Dictionary<string, int>();
        /// <summary>
        /// Both line fields start at -1, a value no real line index can take, until a line is
        /// recorded.
        /// </summary>
        public int BadLoopLine = -1;
        public int SelfRecLine = -1;
    }

    internal class TriggerInfo
    {
        public bool Repeatable;
        public string Var = "";
        public string Key = "";
        public List<string> Events = new List<string>();
        public string ActionFunc = "";
        public string RepeatReason = "";
    }
}
