/*
 * Plain data holders for parsed .wtg trigger data, with no logic of their own. WtgEca nodes form a
 * tree: each Children entry is a labelled WtgEcaList whose Items are further WtgEca nodes.
 * WtgCallSite groups a callee variable and flag with lists of WtgParamPass and WtgGate entries.
 */
using System;
using System.Collections.Generic;

namespace War3MapCheck
{
    // .wtg 触发器解析用的数据结构：ECA 节点、分类、调用点。
    class WtgArg
    {
        public int Kind;
        public string Value = "";
    }

    class WtgArrayArg
    {
        /// <summary>
        /// Typed as object, so readers must check the runtime type before using it.
        /// </summary>
        public object Index;
        public string Value = "";
    }

    class WtgEca
    {
        public int Count;
        public string TypeKey = "";
        public string Name = "";
        public string Title = "";
        public int Enable = 1;
        public List<object> Args = new List<object>();   // WtgArg 或 WtgArrayArg
        public List<WtgEcaList> Children = new List<WtgEcaList>();
    }

    class WtgEcaList
    {
        public string Label = "";
        public List<WtgEca> Items = new List<WtgEca>();
    }

    class WtgCategory
    {
        public int Id;
        public string Name = "";
    }

    class WtgParamPass
    {
        public int Kind;
        public string Name = "";
        public string Text = "";
    }

    class WtgGate
    {
        public string Param = "";
        /// <summary>
        /// Holds the allowed values for the gate's Param; the list starts empty rather than null.
        /// </summary>
        public List<string> Allowed = new List<string>();
    }

    class WtgCallSite
    {
        public string CalleeVar = "";
        public string Flag = "";
        public List<WtgParamPass> Params = new List<WtgParamPass>();
        public List<WtgGate> Gates = new List<WtgGate>();
    }
}
