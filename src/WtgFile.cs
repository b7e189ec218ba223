/*
 * Plain data holders: each trigger record keeps its parsed fields, formatted ECA lines and call
 * references, while the parse result gathers categories, triggers, a status flag with error text,
 * and a reverse index counting callers per called function name.
 */
using System;
using System.Collections.Generic;

namespace War3MapCheck
{
    // WTG 触发器: 记录单个触发器的解析信息 (名称/类别/注释/ECA 结构/引用关系)
    internal class WtgTrigger
    {
        public int    Index;
        /// <summary>
        /// Text fields start as empty strings rather than null.
        /// </summary>
        public string Name        = "";
        public string Des         = "";
        public string Category    = "";
        public int    CategoryId;
        public int    Enable;
        public int    Close;
        public int    Run;
        public int    Wct;
        public int    Type;
        public int    EcaCount;
        /// <summary>
        /// Every list is created with its owner, so it starts empty and items can be added without
        /// allocating first.
        /// </summary>
        public List<WtgEcaList> Roots    = new List<WtgEcaList>();
        public List<string>    Lines     = new List<string>();   // 格式化后的 ECA 伪代码
        // —— 引用关系 ——
        public List<string>    Callees   = new List<string>();   // 调用过的函数名
        public List<WtgCallSite> CallSites = new List<WtgCallSite>(); // 调用位置
        public string EventSummary = ""; // 事件摘要缓存
        public string SearchKey = "";    // 小写搜索键缓存
    }

    // WTG 解析结果
    internal class WtgFile
    {
        public bool            Ok;
        public string          Error = "";
        public string          Path  = "";
        public List<WtgCategory> Categories = new List<WtgCategory>();
        public List<WtgTrigger>  Triggers   = new List<WtgTrigger>();
        public int             VarCount;
        /// <summary>
        /// The ordinal comparer makes keys case-sensitive, so "Foo" and "foo" are counted
        /// separately.
        /// </summary>
        public Dictionary<string, int> CalledBy = new Dictionary<string, int>(StringComparer.Ordinal); // 反向引用索引: 被调函数名 -> 调用方数量
    }
}
