/*
 * Bootstraps a Valheim skill system on top of a class plugin and an MMO plugin. Awake checks that
 * both are loaded, registers skills from config, and, unless the game runs headless, builds the
 * skill tree, loadout, input controller, menu, visuals, HUD and passive hooks, each reading shared
 * state from the tree. Update ticks the presentation network and then, once ready, each runtime
 * component in a fixed order. Static helpers let other code read quest data or change the ultimate
 * quest flag and loadout, only for the local owning player. A failure in Awake or Update, and
 * OnDestroy, dispose the components and null their fields.
 */
using System; using System.Collections.Generic; using System.Linq; using System.IO; using BepInEx; using BepInEx.Configuration; using BepInEx.Bootstrap; using HarmonyLib; using UnityEngine; using Jotunn.Managers;
using AlreLio.Compatibility; using AlreLio.Quests; using AlreLio.Runtime; using AlreLio.Skills; using AlreLio.Tree; using AlreLio.UI;
namespace AlreLio {
/// <summary>
/// The hard dependencies make BepInEx load the class plugin, the MMO plugin and Jotunn before this
/// one and refuse to load it without them; the BetterUi one is optional.
/// </summary>
[BepInPlugin(ModGuid,ModName,ModVersion)] [BepInDependency(BetterUiCompatibility.PluginGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(ClassModGuid,BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency(WackyModGuid,BepInDependency.DependencyFlags.HardDependency)] [BepInDependency("com.jotunn.jotunn",BepInDependency.DependencyFlags.HardDependency)]
public sealed class AlreLioPlugin:BaseUnityPlugin { private static AlreLioPlugin Instance; public const string ModGuid="com.obvinia.valheim.epicskillsystem",ModName="AlreLio",ModVersion="0.0.33",ClassModGuid="com.obvinia.valheim.epicclasssystem",WackyModGuid="WackyMole.EpicMMOSystem"; private readonly SkillRegistry _registry=new SkillRegistry(); private IClassStateProvider _classes; private bool _ready;
private MmoSkillMenu _skillMenu; private BaseSkillController _controller; private SkillTreeService _tree; private TreeStatHooks _treeStats; private TreeYieldHooks _yield; private SkillEffectsCompendium _compendium; private SkillHud _hud; private SkillCastVfx _vfx; private VanillaAssetCache _vanillaAssets; private CustomVfxRegistry _customVfx; private SkillPresentationNetwork _presentationNetwork; private SkillMotionLock _motionLock; private SkillCastSequencer _sequencer; private SkillLoadoutService _loadout; private PassiveCombatHooks _passives; private MythicQuestPiece _mythicQuestNpc;
private void Awake() { Instance=this;
 // A plugin entry with a null Instance counts as missing, so a plugin that failed its own load
 // also aborts setup here.
 try { if(!Chainloader.PluginInfos.TryGetValue(ClassModGuid,out var classInfo)||classInfo.Instance==null) throw new InvalidOperationException("Required ObviniaEpicClassSystem is missing.");
   // This compares Version objects, not strings, so 0.0.20 throws while 0.0.21 and 0.1.0 pass.
   if(classInfo.Metadata.Version < new Version("0.0.21"))
     throw new InvalidOperationException($"Requires Class mod 0.0.21 or newer; found {classInfo.Metadata.Version}.");
   if(!Chainloader.PluginInfos.TryGetValue(WackyModGuid,out var wackyInfo)||wackyInfo.Instance==null) throw new InvalidOperationException("Required WackyEpicMMOSystem is missing.");
   _classes=new ReflectionClassStateProvider(classInfo.Instance.GetType().Assembly);
   // With SaveOnConfigSet off, the many entries bound during registration are not written one by
   // one; the file is saved once at the end of Awake and autosave is then turned back on.
   var cfg=new ConfigFile(Path.Combine(Paths.ConfigPath,"AlreLio.cfg"),true,Info.Metadata){SaveOnConfigSet=false};
   // Both catalogs must register their skills before SealAndValidate runs, and everything after
   // this line reads the registry's skill list.
   BaseClassCatalog.Register(cfg,this,_registry); TieredSkillCatalog.Register(cfg,_registry); _registry.SealAndValidate();
   _registry.ValidateTreeBindings(new TreeModel(false, false));
   // The handler is attached before any component exists that could cast, and it is detached again
   // in the catch path and in OnDestroy.
   SkillCastEvents.Log=Logger; SkillCastEvents.Cast+=OnCast;
   // The presentation network is built even on a headless server, which is why Update ticks it
   // before the ready check.
   _presentationNetwork=new SkillPresentationNetwork(_registry.Skills.Select(s=>s.Id).ToList(),Logger);
   _ready=!GUIManager.IsHeadless();
   // On a headless server none of these components are built and only a TreeYieldHooks with a null
   // tree is created, so Update returns right after the network tick.
   if(_ready) { _tree=new SkillTreeService(cfg,wackyInfo.Instance.GetType().Assembly,_classes,Logger);
     _treeStats=new TreeStatHooks(_tree);
     _yield=new TreeYieldHooks(_tree);
     foreach(var skill in _registry.Skills) {
       // The lambdas read _tree each time they run, so skills stay locked and costs unscaled until
       // the tree reports Ready.
       var captured=skill;
       skill.UnlockCheck=()=>_tree.Ready && _tree.IsSkillUnlocked(captured);
       // The stamina reduction is not clamped: a reduction of 0.2 gives a scale of 0.8.
       skill.StaminaCostScale=()=>1f-(_tree.Ready?_tree.Bonuses.AttackCostReduction:0f);
       // The eitr reduction is clamped to 0–0.5, so the scale stays between 0.5 and 1; a reduction
       // of 0.7 still gives 0.5.
       skill.EitrCostScale=()=>1f-(_tree.Ready?Mathf.Clamp(_tree.Bonuses.EitrCostReduction,0f,0.5f):0f);
     }
     _loadout=new SkillLoadoutService(cfg,_registry,_tree);
     // The menu-visible check uses ?. because _skillMenu is only created on the next line.
     _controller=new BaseSkillController(cfg,this,_classes,_registry.Skills,()=>_skillMenu?.IsMmoVisible==true,_tree,_loadout);
     _skillMenu=new MmoSkillMenu(wackyInfo.Instance.GetType().Assembly,classInfo.Instance.GetType().Assembly,_classes,_registry.Skills,Logger,_tree,_loadout);
     _skillMenu.BindingLabel=_controller.BindingLabel;
     _compendium=new SkillEffectsCompendium(_tree,_registry.Skills,_controller.BindingLabel,_controller.AssignedSkill);
     _vanillaAssets=new VanillaAssetCache(Logger); _vanillaAssets.Initialize();
     _customVfx=new CustomVfxRegistry(System.IO.Path.GetDirectoryName(Info.Location) ?? Paths.PluginPath,Logger);
     _motionLock=new SkillMotionLock(); _sequencer=new SkillCastSequencer(cfg,this,_motionLock,_registry.Skills,Logger); _vfx=new SkillCastVfx(cfg,_registry.Skills,_vanillaAssets,_presentationNetwork,_customVfx,Logger);
     _passives=new PassiveCombatHooks(cfg,this,_classes,_tree,Logger);
     // The HUD is hidden while any of these menus or the console is open; _skillMenu is already
     // set when this lambda runs.
     _hud=new SkillHud(cfg,_tree,_controller.BindingLabel,_controller.AssignedSkill,()=>_skillMenu.IsMmoVisible||_classes.IsClassMenuOpen||Menu.IsVisible()||InventoryGui.IsVisible()||Minimap.IsOpen()||Console.IsVisible());
   }
   else _yield=new TreeYieldHooks(null);
   // The quest NPC piece is created in both headless and client modes, after all the other
   // components.
   _mythicQuestNpc=new MythicQuestPiece(); cfg.Save(); cfg.SaveOnConfigSet=true; Logger.LogInfo($"{ModName} initialized; {_registry.Skills.Count} skill(s). Config: {cfg.ConfigFilePath}"); }
 catch(Exception ex) { _ready=false; _mythicQuestNpc?.Dispose(); _mythicQuestNpc=null; _compendium?.Dispose(); _compendium=null; _hud?.Dispose(); _hud=null; _passives?.Dispose(); _passives=null; _yield?.Dispose(); _yield=null; _vfx?.Dispose(); _vfx=null; _sequencer?.Dispose(); _sequencer=null; _motionLock?.Dispose(); _motionLock=null; _customVfx?.Dispose(); _customVfx=null; _vanillaAssets?.Dispose(); _vanillaAssets=null; _presentationNetwork?.Dispose(); _presentationNetwork=null; _treeStats?.Dispose(); _treeStats=null; _controller?.Dispose(); _controller=null; _skillMenu?.Dispose(); _skillMenu=null; enabled=false; SkillCastEvents.Cast-=OnCast; Logger.LogError($"{ModName} initialization aborted safely: {ex}"); } }
/// <summary>
/// This succeeds only for the local player who owns its object, and only after a non-headless setup
/// finished without error.
/// </summary>
internal static bool TryReadQuestClass(Player player, out ClassState state) {
  state=default; var plugin=Instance; return player!=null && player==Player.m_localPlayer && player.IsOwner() && plugin!=null && plugin._ready && plugin._classes!=null && plugin._classes.TryRead(player,out state);
}
/// <summary>
/// The level is read only if the class read succeeded; otherwise it stays 0 and the result is
/// false.
/// </summary>
internal static bool TryReadQuestPlayer(Player player, out ClassState state, out int level) {
  state=default; level=0; var plugin=Instance; return TryReadQuestClass(player,out state) && plugin?._tree!=null && plugin._tree.TryReadCurrentLevel(player,out level);
}
/// <summary>
/// If any guard fails, the caller gets the preset "not ready" reason; otherwise the tree sets its
/// own reason.
/// </summary>
public static bool SetUltimateQuestCompleted(Player player, bool completed, out string reason) {
  reason="Skill system is not ready."; var plugin=Instance;
  return plugin?._tree!=null && player!=null && player==Player.m_localPlayer && player.IsOwner() && plugin._tree.SetUltimateQuestCompleted(completed,out reason);
}
public static bool AssignAttack(Player player, SkillSlot slot, string skillId, out string reason) {
  reason="Skill system is not ready."; var plugin=Instance;
  // Assignment needs the class state held by the tree, so it fails with the preset reason while
  // the tree has none.
  return plugin?._tree!=null && plugin._loadout!=null && player!=null && player==Player.m_localPlayer && player.IsOwner() && plugin._tree.TryGetClassState(out var state) && plugin._loadout.AssignAttack(state,slot,skillId,out reason);
}
/// <summary>
/// After a failure every disposed field is null and _ready is false, so later frames do no further
/// work.
/// </summary>
private void Update() { try { _presentationNetwork?.Tick(); if(!_ready||_classes==null) return; _tree?.Tick(); _treeStats?.Tick(); _yield?.Tick(); _skillMenu?.Tick(); _controller?.Tick(); _motionLock?.Tick(); _vfx?.Tick(); _hud?.Tick(); } catch(Exception ex) { _ready=false; _compendium?.Dispose(); _compendium=null; _hud?.Dispose(); _hud=null; _passives?.Dispose(); _passives=null; _yield?.Dispose();_yield=null; _vfx?.Dispose();_vfx=null; _sequencer?.Dispose();_sequencer=null; _motionLock?.Dispose();_motionLock=null; _customVfx?.Dispose();_customVfx=null; _vanillaAssets?.Dispose();_vanillaAssets=null; _presentationNetwork?.Dispose(); _presentationNetwork=null; _treeStats?.Dispose(); _treeStats=null; _controller?.Dispose(); _controller=null; Logger.LogError($"Skill input disabled after runtime failure: {ex}"); } }
/// <summary>
/// Base class skills and the first-awake, second and ultimate attacks show their display name; any
/// other id, or one the registry does not know, shows the raw id, so an unknown id "x" shows "x!".
/// </summary>
private void OnCast(string skill,Player player,ClassState state){string label=_registry.TryGet(skill,out var definition)&&(definition is BaseClassSkill||BerserkerSkillRules.IsFirstAwakeAttack(definition.Id)||GladiatorSkillRules.IsFirstAwakeAttack(definition.Id)||ProtectorSkillRules.IsFirstAwakeAttack(definition.Id)||ElementalistSkillRules.IsFirstAwakeAttack(definition.Id)||WarlockSkillRules.IsFirstAwakeAttack(definition.Id)||SorcererSkillRules.IsFirstAwakeAttack(definition.Id)||RangerSkillRules.IsFirstAwakeAttack(definition.Id)||BeastmasterSkillRules.IsFirstAwakeAttack(definition.Id)||MarksmanSkillRules.IsFirstAwakeAttack(definition.Id)||AssassinSkillRules.IsFirstAwakeAttack(definition.Id)||DuelistSkillRules.IsFirstAwakeAttack(definition.Id)||TricksterSkillRules.IsFirstAwakeAttack(definition.Id)||TemplarSkillRules.IsFirstAwakeAttack(definition.Id)||InquisitorSkillRules.IsFirstAwakeAttack(definition.Id)||ClericKnightSkillRules.IsFirstAwakeAttack(definition.Id)||SecondWarriorSkillRules.IsSecondAttack(definition.Id)||SecondMageSkillRules.IsSecondAttack(definition.Id)||SecondHunterSkillRules.IsSecondAttack(definition.Id)||SecondRogueSkillRules.IsSecondAttack(definition.Id)||SecondPaladinSkillRules.IsSecondAttack(definition.Id)||MythicWarriorSkillRules.IsUltimate(definition.Id)||MythicMageSkillRules.IsUltimate(definition.Id)||MythicHunterSkillRules.IsUltimate(definition.Id)||MythicRogueSkillRules.IsUltimate(definition.Id)||MythicPaladinSkillRules.IsUltimate(definition.Id))?definition.DisplayName:skill; player.Message(MessageHud.MessageType.Center,label+"!");}
/// <summary>
/// The shared SkillVisualAssets are also released here, and the class provider is dropped so the
/// static helpers fail from now on.
/// </summary>
private void OnDestroy() { _ready=false; _mythicQuestNpc?.Dispose(); _mythicQuestNpc=null; _compendium?.Dispose(); _compendium=null; _hud?.Dispose(); _hud=null; _passives?.Dispose(); _passives=null; _yield?.Dispose(); _yield=null; _vfx?.Dispose(); _vfx=null; _sequencer?.Dispose(); _sequencer=null; _motionLock?.Dispose(); _motionLock=null; _customVfx?.Dispose(); _customVfx=null; _vanillaAssets?.Dispose(); _vanillaAssets=null; _presentationNetwork?.Dispose(); _presentationNetwork=null; _treeStats?.Dispose(); _treeStats=null; _controller?.Dispose(); _controller=null; _skillMenu?.Dispose(); _skillMenu=null; SkillCastEvents.Cast-=OnCast; _classes=null; SkillVisualAssets.Dispose(); if(Instance==this) Instance=null; } } }
