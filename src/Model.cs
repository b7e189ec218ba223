using System;
using System.Collections.Generic;

namespace War3MapCheck
{
    internal class Model
    {
        /// <summary>
        /// Collects everything one check works on: where the source came from, the trigger and
        /// object tables, each function's record with a lookup by name, the trigger records, and
        /// several name sets and maps.
        /// </summary>
        public WtgFile Wtg;
        public ObjTable Obj;
        public TriggerBridge Bridge;
        public string FilePath = "";
        public string SrcKind = "";
        public string SrcPath = "";
        public string SrcNote = "";
        public string[] L = new string[0];
        public List<FuncInfo> Funcs = new List<FuncInfo>();
        /// <summary>
        /// All name-keyed maps and sets here compare ordinally, so lookups are exact and
        /// case-sensitive, and each map holds one entry per key.
        /// </summary>
        public Dictionary<string, FuncInfo> ByName = new Dictionary<string, FuncInfo>(StringComparer.Ordinal);
        public Dictionary<string, TriggerInfo> Triggers = new Dictionary<string, TriggerInfo>(StringComparer.Ordinal);
        public Dictionary<string, string> FuncToTrigger = new Dictionary<string, string>(StringComparer.Ordinal);
        public Dictionary<string, List<string>> Parents = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        public HashSet<string> Repeated = new HashSet<string>(StringComparer.Ordinal);
        public HashSet<string> PeriodicReach = new HashSet<string>(StringComparer.Ordinal);
        public HashSet<string> HotReach = new HashSet<string>(StringComparer.Ordinal);
        public HashSet<string> AnyEntryReach = new HashSet<string>(StringComparer.Ordinal);
        public HashSet<string> OneTime = new HashSet<string>(StringComparer.Ordinal);
        public Dictionary<string, double> TimerPeriod = new Dictionary<string, double>(StringComparer.Ordinal);
    }
}
