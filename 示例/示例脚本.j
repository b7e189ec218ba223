//===========================================================================
// 示例地图 war3map.j（检查器 QA 样本）
//
//   Spell  施法后每 0.03 秒跑一次 Spell_Tick（计时器从不销毁）
//   Tick   每 2 秒刷一个步兵并放一个特效
//   Pickup 拾取物品时给本机玩家提示
//   Setup  开局 0 秒跑一次的初始化
//===========================================================================
globals
    location udg_Center = null
    integer udg_Wave = 0
    trigger gg_trg_Spell = null
    trigger gg_trg_Tick = null
    trigger gg_trg_Pickup = null
    trigger gg_trg_Setup = null
endglobals

function Countdown takes integer n returns nothing
    if n > 0 then
        call Countdown(n - 1)
    endif
endfunction

function Spell_Tick takes nothing returns nothing
    local location p = Location(0., 0.)
    local group g = CreateGroup()
    call GroupEnumUnitsInRangeOfLoc(g, p, 300., null)
    call TriggerSleepAction(0.)
    call DestroyGroup(g)
endfunction

function Trig_Spell_Actions takes nothing returns nothing
    local timer t = CreateTimer()
    call AddSpecialEffectTarget("Abilities\\Spells\\Human\\Heal\\HealTarget.mdl", GetTriggerUnit(), "origin")
    call TimerStart(t, 0.03, true, function Spell_Tick)
endfunction

function InitTrig_Spell takes nothing returns nothing
    set gg_trg_Spell = CreateTrigger()
    call TriggerRegisterAnyUnitEventBJ(gg_trg_Spell, EVENT_PLAYER_UNIT_SPELL_EFFECT)
    call TriggerAddAction(gg_trg_Spell, function Trig_Spell_Actions)
endfunction

function Trig_Tick_Actions takes nothing returns nothing
    set udg_Wave = udg_Wave + 1
    call CreateUnit(Player(11), 'hfoo', 0., 0., 270.)
    call AddSpecialEffect("Abilities\\Spells\\Other\\Awaken\\Awaken.mdl", 0., 0.)
endfunction

function InitTrig_Tick takes nothing returns nothing
    set gg_trg_Tick = CreateTrigger()
    call TriggerRegisterTimerEventPeriodic(gg_trg_Tick, 2.00)
    call TriggerAddAction(gg_trg_Tick, function Trig_Tick_Actions)
endfunction

function Trig_Pickup_Actions takes nothing returns nothing
    local location p = Location(0., 0.)
    local texttag tt = CreateTextTag()
    local force f = CreateForce()
    call ForceAddPlayer(f, GetTriggerPlayer())
    call DisplayTextToForce(f, GetItemName(GetManipulatedItem()))
    if ( GetLocalPlayer() == GetTriggerPlayer() ) then
        call CreateUnit(GetTriggerPlayer(), 'hfoo', GetLocationX(p), GetLocationY(p), 0.)
    endif
endfunction

function InitTrig_Pickup takes nothing returns nothing
    set gg_trg_Pickup = CreateTrigger()
    call TriggerRegisterAnyUnitEventBJ(gg_trg_Pickup, EVENT_PLAYER_UNIT_PICKUP_ITEM)
    call TriggerAddAction(gg_trg_Pickup, function Trig_Pickup_Actions)
endfunction

function Trig_Setup_Actions takes nothing returns nothing
    local location p = Location(0., 0.)
    local group g = CreateGroup()
    call Countdown(3)
    loop
        call GroupEnumUnitsInRangeOfLoc(g, p, 512., null)
    endloop
endfunction

function InitTrig_Setup takes nothing returns nothing
    set gg_trg_Setup = CreateTrigger()
    call TriggerRegisterTimerEventSingle(gg_trg_Setup, 0.00)
    call TriggerAddAction(gg_trg_Setup, function Trig_Setup_Actions)
endfunction

function main takes nothing returns nothing
    set udg_Center = Location(0., 0.)
    call InitTrig_Spell()
    call InitTrig_Tick()
    call InitTrig_Pickup()
    call InitTrig_Setup()
endfunction
