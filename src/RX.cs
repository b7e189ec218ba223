/*
 * Holds precompiled regular expressions for scanning JASS script text, matching function bounds,
 * call statements, timer and trigger wiring, paired create and destroy calls per handle type, loop
 * and if keywords, waits, risky indexes and division, and calls that change game state or read
 * per-client values. Each pattern is built once through C and exposed as a shared static readonly
 * field. Patterns anchored with ^ or ending in $ expect one line at a time. Capture groups return
 * function names, gg_trg_ trigger names, periods or sync keys.
 */
using System;
using System.Text.RegularExpressions;

namespace War3MapCheck {
    // ===== 静态编译正则 =====
    internal static class RX {
        /// <summary>
        /// RegexOptions.Compiled trades a one-time build cost for faster matching. A malformed
        /// pattern throws while RX is statically initialized, so the first use of any field fails
        /// with TypeInitializationException.
        /// </summary>
        public static Regex C(string p) { return new Regex(p, RegexOptions.Compiled); }

        // [关键JASS函数调用]
        public static readonly Regex FuncStart = C(@"^\s*function\s+([A-Za-z0-9_]+)\s+takes");
        public static readonly Regex EndFunc = C(@"^\s*endfunction");
        public static readonly Regex CallStmt = C(@"\bcall\s+([A-Za-z0-9_]+)\s*\(");      // 不匹配直接赋值 set x = Func()
        /// <summary>
        /// For "TimerStart(t, 0.03, true, function Tick)" the groups are "t", "0.03", "true" and
        /// "Tick". Group 1 is greedy and backtracks until the remaining groups fit.
        /// </summary>
        public static readonly Regex TimerStart = C(@"TimerStart\(\s*(.*)\s*,\s*([^,]+?)\s*,\s*(true|false)\s*,\s*function\s+([A-Za-z0-9_]+)"); // TimerStart回调
        /// <summary>
        /// Group 2 accepts only digits and dots, so a period given as a variable or an expression
        /// does not match.
        /// </summary>
        public static readonly Regex TimerPeriodicTrig = C(@"TriggerRegisterTimerEventPeriodic\(\s*(gg_trg_[A-Za-z0-9_]+)\s*,\s*([0-9.]+)");

        // [触发器]
        public static readonly Regex AddAction = C(@"TriggerAddAction\(\s*(gg_trg_[A-Za-z0-9_]+)\s*,\s*function\s+([A-Za-z0-9_]+)");
        public static readonly Regex AddCond = C(@"TriggerAddCondition\(\s*(gg_trg_[A-Za-z0-9_]+)\s*,\s*Condition\(\s*function\s+([A-Za-z0-9_]+)");
        /// <summary>
        /// No word boundary precedes the prefix, so Dz-prefixed registrations such as
        /// "DzTriggerRegisterSyncData(gg_trg_X" also match here, as well as matching DzRegister.
        /// </summary>
        public static readonly Regex TrigRegister = C(@"TriggerRegister[A-Za-z0-9_]*\(\s*(gg_trg_[A-Za-z0-9_]+)");
        public static readonly Regex DzRegister = C(@"DzTriggerRegister[A-Za-z0-9_]*\(\s*(gg_trg_[A-Za-z0-9_]+)");
        public static readonly Regex TrigExec = C(@"Trigger(?:Execute|Evaluate)\(\s*(gg_trg_[A-Za-z0-9_]+)");
        public static readonly Regex ExecFuncStr = C(@"ExecuteFunc\(\s*""([^""]+)""");

        // [事件与PLAYER_]
        public static readonly Regex EventConst = C(@"EVENT_[A-Z0-9_]+");
        /// <summary>
        /// Group 1 is a numeric slot, the neutral passive constant or a nested Player(n), so
        /// "Player(0)" yields "0".
        /// </summary>
        public static readonly Regex PlayerEvt = C(@"Player\(\s*([0-9]+|PLAYER_NEUTRAL_PASSIVE|Player\([0-9]+\))\s*\)");

        // [内存泄漏与漏销毁 (JASS热路径)]
        public static readonly Regex LocAdd = C(@"\bLocation\(");
        public static readonly Regex LocDel = C(@"\bRemoveLocation\(");
        public static readonly Regex LocMove = C(@"\bMoveLocation\(");
        public static readonly Regex GrpAdd = C(@"\bCreateGroup\(");
        public static readonly Regex GrpDel = C(@"\bDestroyGroup\(");
        public static readonly Regex FrcAdd = C(@"\bCreateForce\(");
        public static readonly Regex FrcDel = C(@"\bDestroyForce\(");
        /// <summary>
        /// The optional suffix covers AddSpecialEffect, AddSpecialEffectLoc and
        /// AddSpecialEffectTarget.
        /// </summary>
        public static readonly Regex EffAdd = C(@"\bAddSpecialEffect(Loc|Target)?\(");
        public static readonly Regex EffDel = C(@"\bDestroyEffect\(");
        public static readonly Regex LgtAdd = C(@"\bAddLightning\w*\(");
        public static readonly Regex LgtDel = C(@"\bDestroyLightning\(");
        public static readonly Regex TmrAdd = C(@"\bCreateTimer\(");
        public static readonly Regex TmrDel = C(@"\bDestroyTimer\(");
        /// <summary>
        /// This is a narrower case of TmrDel, which matches the same text as well.
        /// </summary>
        public static readonly Regex ExpTimerDel = C(@"DestroyTimer\(\s*GetExpiredTimer\(\)\s*\)");
        public static readonly Regex UnitLife = C(@"UnitApplyTimedLife\s*\(");
        public static readonly Regex TrgAdd = C(@"\bCreateTrigger\(");
        public static readonly Regex TrgDel = C(@"\bDestroyTrigger\(");

        // 迷雾/文本/天气/图片/计时对话框/区域/物品
        public static readonly Regex FogAdd = C(@"\bCreateFogModifier\w*\(");
        public static readonly Regex FogDel = C(@"\bDestroyFogModifier\(");
        public static readonly Regex TtAdd = C(@"\bCreateTextTag\(");
        public static readonly Regex TtDel = C(@"\bDestroyTextTag\(");
        public static readonly Regex WthAdd = C(@"\bAddWeatherEffect\(");
        public static readonly Regex WthDel = C(@"\bRemoveWeatherEffect\(");
        public static readonly Regex ImgAdd = C(@"\bCreateImage\(");
        public static readonly Regex ImgDel = C(@"\bDestroyImage\(");
        public static readonly Regex TdlAdd = C(@"\bCreateTimerDialog\w*\(");
        public static readonly Regex TdlDel = C(@"\bDestroyTimerDialog\(");
        public static readonly Regex RgnAdd = C(@"\bCreateRegion\(");
        public static readonly Regex RgnDel = C(@"\bRemoveRegion\(");
        /// <summary>
        /// The lookbehind acts like \b, so "UnitRemoveItem(" does not match ItmDel, because a word
        /// character precedes "RemoveItem".
        /// </summary>
        public static readonly Regex ItmAdd = C(@"(?<![\w])CreateItem(Loc)?\(");
        public static readonly Regex ItmDel = C(@"(?<![\w])RemoveItem\(");
        public static readonly Regex SaveAny = C(@"\bSave[A-Za-z0-9_]*\(");

        // [运行时警告]
        public static readonly Regex GroupEnum = C(@"\bGroupEnumUnits|FirstOfGroup\(|ForGroup\(|ForGroupBJ\(|CountUnitsInGroup\(");
        public static readonly Regex LoopLine = C(@"^\s*loop\s*$");
        public static readonly Regex ExitWhen = C(@"^\s*exitwhen\b");
        public static readonly Regex EndLoop = C(@"^\s*endloop\s*$");
        public static readonly Regex Wait = C(@"\b(TriggerSleepAction|PolledWait|YDWEPolledWait\w*)\(");
        public static readonly Regex HandleIdIndex = C(@"\[\s*[A-Za-z0-9_]*GetHandleId\s*\(");
        /// <summary>
        /// "[8191]" yields "8191", while "[999]" has fewer than four digits and does not match.
        /// </summary>
        public static readonly Regex BigIndex = C(@"\[\s*([0-9]{4,})\s*\]");
        /// <summary>
        /// There are three forms: a slash followed by 0 or 0.0…; "mod 0"; and ModuloInteger with a
        /// literal 0 as its second argument. The divisor must be followed by ), ], a comma or the
        /// end of the line. "x / 0)" matches, but "x / 0.5" and "x / 10" do not.
        /// </summary>
        public static readonly Regex DivZero = C(@"[\/]\s*0(?:\.0+)?(?=\s*[\)\],]|$)|\bmod\s+0(?:\.0+)?(?=\s*[\)\],]|$)|ModuloInteger\([^,]+,\s*0\s*\)");
        public static readonly Regex ForGroupCb = C(@"ForGroup(?:BJ)?\(\s*[^,]+,\s*function\s+([A-Za-z0-9_]+)");
        public static readonly Regex GetLocalPlayer = C(@"GetLocalPlayer\s*\(\s*\)");
        public static readonly Regex IfHead = C(@"^\s*if\b");
        public static readonly Regex ElseIfHead = C(@"^\s*elseif\b");
        public static readonly Regex ElseHead = C(@"^\s*else\s*$");
        public static readonly Regex EndIfHead = C(@"^\s*endif\s*$");
        /// <summary>
        /// The trailing \w* makes each name a prefix, so "TriggerRegister" covers every
        /// registration call and "CreateUnit" also covers longer names starting with it.
        /// </summary>
        public static readonly Regex UnsafeStateOp = C(@"\b(?:CreateUnit|CreateTimer|CreateGroup|CreateForce|CreateItem|CreateItemLoc|CreateDestructable|CreateTrigger|CreateRegion|CreateTextTag|CreateImage|CreateUbersplat|AddSpecialEffect|AddLightning|AddWeatherEffect|RemoveUnit|KillUnit|RemoveItem|RemoveDestructable|KillDestructable|SetUnitX|SetUnitY|SetUnitPosition|SetUnitPositionLoc|SetUnitOwner|SetUnitState|SetUnitLife|SetUnitMana|SetUnitInvulnerable|SetUnitMoveSpeed|SetUnitPathing|SetUnitAbilityLevel|SetUnitFacing|UnitAddAbility|UnitRemoveAbility|UnitAddItem|UnitRemoveItem|IssueOrder|IssuePointOrder|IssueTargetOrder|IssueImmediateOrder|IssueTrainOrderById|SetTerrainPathable|SetTerrainType|SetHeroLevel|AddHeroXP|SetHeroStr|SetHeroAgi|SetHeroInt|SetDestructableLife|SetDestructableMaxLife|TriggerRegister|EnableTrigger|DisableTrigger|UnitResetCooldown|SetUnitUserData)\w*\s*\(");
        /// <summary>
        /// There is no \w* suffix here, so only these exact names match.
        /// </summary>
        public static readonly Regex UnsyncedGetter = C(@"\b(?:TimerGetRemaining|TimerGetElapsed|GetCameraTargetPositionX|GetCameraTargetPositionY|GetCameraTargetPositionZ|IsUnitVisible|IsVisibleToPlayer|GetUnitPropWindow|GetWidgetX|GetMouseX|GetMouseY|GetLocalPlayer)\s*\(");
        public static readonly Regex CondFuncRef = C(@"(?:Condition|Filter)\(\s*function\s+([A-Za-z0-9_]+)");
        public static readonly Regex ActFuncRef = C(@"TriggerAddAction\(\s*[^,]+,\s*function\s+([A-Za-z0-9_]+)");
        public static readonly Regex ReturnHead = C(@"^\s*return\b");
        /// <summary>
        /// The groups are the trigger, the sync key (possibly empty) and the boolean flag.
        /// </summary>
        public static readonly Regex SyncDataReg = C(@"DzTriggerRegisterSyncData\(\s*(gg_trg_[A-Za-z0-9_]+)\s*,\s*""([^""]*)""\s*,\s*(true|false)");
        public static readonly Regex SetUnitXY = C(@"\bSetUnitX\(|\bSetUnitY\(|\bSetUnitPosition\(");
        public static readonly Regex CreateUnit = C(@"\bCreateUnit\(");
        public static readonly Regex DisableSelf = C(@"DisableTrigger\(\s*GetTriggeringTrigger\(\)\s*\)");
        public static readonly Regex EnableSelf = C(@"EnableTrigger\(\s*GetTriggeringTrigger\(\)\s*\)");
        public static readonly Regex TtLifespan = C(@"SetTextTagLifespan|SetTextTagPermanent");
        /// <summary>
        /// This matches a plus followed by digits or dots, as in "+ 1" or "+0.03".
        /// </summary>
        public static readonly Regex IncTick = C(@"(?:\+\s*[0-9.]+|\+\s*1\b)");
        /// <summary>
        /// The last alternative matches only when 'Aloc' is passed literally as the second
        /// argument.
        /// </summary>
        public static readonly Regex MotionOp = C(@"\bSetUnitX\(|\bSetUnitY\(|\bSetUnitPosition|\bSetUnitFacing\(|\bIssuePointOrder|\bIssueTargetOrder|\bIssueImmediateOrder|\bSetUnitFlyHeight|\bEXSetEffectXY|\bEXSetEffectZ|\bEXSetEffectSpeed|\bBlzSetSpecialEffect(?:Position|X|Y|Z)|\bUnitAddAbility\([^,]+,\s*'Aloc'");
    }
}
