/*
 * Builds and drives a full-screen skill tree UI on a fixed 1920x1080 design canvas that is scaled
 * to fit the host rect. The canvas holds four tier tabs, one column per branch holding node
 * buttons and Bézier links, a details banner, buy and refund buttons and a five-slot loadout bar.
 * The constructor builds this static chrome once. SyncTierSections builds the selected tier's
 * nodes and edges only when the rendered tier differs from the selected one, and RebuildSkillTree
 * destroys the column contents and clears every lookup dictionary before calling Refresh. Refresh
 * repaints node states, links, details and the loadout bar from the service, and records its
 * revision so that Tick rebuilds or refreshes only on a class, tier or revision change. Clicks go
 * through Select, Purchase, Reset and ClickSlot, which end in Refresh except for the first refund
 * click.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AlreLio.Runtime;
using AlreLio.Skills;
using AlreLio.Tree;
using UnityEngine;
using UnityEngine.UI;

namespace AlreLio.UI
{
    /// <summary>Full-screen skill tree with purchase, refund and loadout controls.</summary>
    internal sealed class SkillTreeView
    {
        /// <summary>
        /// Service that every read and mutation of tree state, class state and edit permission goes
        /// through.
        /// </summary>
        private readonly SkillTreeService _tree;
        private readonly Transform _root;
        /// <summary>
        /// Host rect; it is read only by FitScreen to compute the scale of the design canvas.
        /// </summary>
        private readonly RectTransform _viewport;
        /// <summary>
        /// Fixed 1920x1080 canvas centred in the viewport; every other widget is parented under it.
        /// </summary>
        private readonly RectTransform _design;
        /// <summary>
        /// Holds the branch columns of the selected tier inside the masked TierViewport.
        /// </summary>
        private readonly RectTransform _content;
        private readonly IReadOnlyList<ActiveSkill> _skills;
        /// <summary>
        /// Maps a slot number to a display string; Refresh calls it only with 5, for the ultimate
        /// line.
        /// </summary>
        private readonly Func<int, string> _binding;
        private readonly Font _font;
        private readonly Text _header;
        private readonly Text _details;
        private readonly Text _message;
        private readonly Button _buy;
        private readonly Button _reset;
        private readonly SkillLoadoutService _loadout;
        /// <summary>
        /// The five slot arrays are indexed by slot number minus one, so index 4 is the ultimate
        /// slot.
        /// </summary>
        private readonly Button[] _slotButtons = new Button[5];
        private readonly Image[] _slotIcons = new Image[5];
        private readonly SkillNodeFrameGraphic[] _slotFrames = new SkillNodeFrameGraphic[5];
        private readonly Text[] _slotNames = new Text[5];
        /// <summary>
        /// Node widgets keyed by node id; after a rebuild it holds only nodes built for the current
        /// tab, and Refresh skips every other node.
        /// </summary>
        private readonly Dictionary<string, NodeView> _nodes = new Dictionary<string, NodeView>();
        private readonly Dictionary<string, SkillBezierLineGraphic> _edges = new Dictionary<string, SkillBezierLineGraphic>();
        /// <summary>
        /// Maps an active node to the gate node its tier-path link starts from.
        /// </summary>
        private readonly Dictionary<string, string> _displayParents = new Dictionary<string, string>();
        private readonly Dictionary<string, Image> _activeIcons = new Dictionary<string, Image>();
        /// <summary>
        /// Filled for every node by the constructor; SyncTierSections overwrites the entries of tab
        /// nodes before their links are drawn.
        /// </summary>
        private readonly Dictionary<string, Vector2> _positions = new Dictionary<string, Vector2>();
        /// <summary>
        /// Fallback selection; Refresh resets to this id when the selection is off the tab, and
        /// because Find throws on unknown ids it has to exist in the model.
        /// </summary>
        private string _selected = "attack.power.star1";
        /// <summary>
        /// Revision seen by the last Refresh; Tick compares it with the service revision to decide
        /// whether to refresh.
        /// </summary>
        private int _lastRevision = -1;
        private readonly Color _ink = new Color(0.97f, 0.9f, 0.74f);
        private readonly Color _gold = new Color(1f, 0.76f, 0.28f);
        private readonly Color _locked = new Color(0.25f, 0.27f, 0.29f, 0.56f);
        private readonly Button[] _tabs = new Button[4];
        private readonly Text[] _tabLabels = new Text[4];
        private AwakeningTier _selectedTier = AwakeningTier.Base;
        /// <summary>
        /// Tier whose widgets are currently built; -1 matches no tier, so the next SyncTierSections
        /// builds.
        /// </summary>
        private AwakeningTier _renderedTier = (AwakeningTier)(-1);
        private readonly Dictionary<TreeBranch, CanvasGroup> _columns = new Dictionary<TreeBranch, CanvasGroup>();
        /// <summary>
        /// Per-column layer for the built tier, keyed "Branch:Tier" so Layer can find it from a
        /// node.
        /// </summary>
        private readonly Dictionary<string, RectTransform> _tierLayers = new Dictionary<string, RectTransform>();
        private readonly Dictionary<TreeBranch, Text> _columnTitles = new Dictionary<TreeBranch, Text>();
        private readonly Dictionary<string, ActiveSkill> _skillByNode = new Dictionary<string, ActiveSkill>();
        /// <summary>
        /// Distinct non-empty Path strings per branch in model order; a path's index in this array
        /// is what Position passes to the layout.
        /// </summary>
        private readonly Dictionary<TreeBranch, string[]> _paths = new Dictionary<TreeBranch, string[]>();
        /// <summary>
        /// Ordinal lookup behind Find; ToDictionary throws if two model nodes share an id.
        /// </summary>
        private readonly Dictionary<string, TreeNode> _nodeIndex;
        /// <summary>
        /// Copied from the service's Ready flag at each Refresh; Visible returns false while it is
        /// false, so nothing is placed on a tab.
        /// </summary>
        private bool _readyForRender;
        /// <summary>
        /// Highest tier seen at the last sync; -1 keeps TierRevealed from firing on the next sync.
        /// </summary>
        private AwakeningTier _visibleTier = (AwakeningTier)(-1);
        /// <summary>
        /// Class seen at the last sync; Tick rebuilds when the service class differs from it.
        /// </summary>
        private string _visualClass = "";
        /// <summary>
        /// Set by Select; while true ApplyColumnFocus dims every column except the selected node's.
        /// </summary>
        private bool _focused;
        /// <summary>
        /// 0 when no slot is open, otherwise the 1-5 slot picked for a swap or clear.
        /// </summary>
        private int _openSlot;
        private Button _clearSlot;
        /// <summary>
        /// Class name for the selected tab, from ClassProgression.TierName; it drives the colours,
        /// column titles, path layout and node filter.
        /// </summary>
        private string _tabClassId = "";
        private Color _familyColor = Color.white;
        /// <summary>
        /// First Refund click sets this and only the second click refunds; Select and Purchase
        /// clear it.
        /// </summary>
        private bool _resetPending;
        /// <summary>
        /// Together with _lastNodeClick this detects a second click on the same node within 0.32 s.
        /// </summary>
        private string _lastClickedNode = "";
        private float _lastNodeClick = float.NegativeInfinity;

        /// <summary>
        /// Raised with the new highest tier when it rises under the same class.
        /// </summary>
        public event Action<AwakeningTier> TierRevealed;

        public SkillTreeView(Transform root, SkillTreeService tree,
            IReadOnlyList<ActiveSkill> skills, SkillLoadoutService loadout, Font font, Func<int, string> binding,
            Action close)
        {
            // Cast throws if the host transform is not a RectTransform.
            _viewport = (RectTransform)root;
            var design = new GameObject("FullScreenTree", typeof(RectTransform));
            design.transform.SetParent(root, false);
            _design = (RectTransform)design.transform;
            // Centred pivot and anchors keep the design canvas centred in the viewport whatever
            // its size.
            _design.pivot = _design.anchorMin = _design.anchorMax = Vector2.one * .5f;
            _design.sizeDelta = new Vector2(1920f, 1080f);
            // Reassigning root parents every widget built below this line under the design canvas,
            // not the host.
            root = _design;
            _root = _design;
            _tree = tree;
            _skills = skills;
            _loadout = loadout;
            _font = font;
            _binding = binding;
            _nodeIndex = tree.Model.Nodes.ToDictionary(node => node.Id, StringComparer.Ordinal);

            // Empty paths are excluded, so for a node with an empty Path, Array.IndexOf in
            // Position gives -1.
            foreach (TreeBranch branch in System.Enum.GetValues(typeof(TreeBranch)))
                _paths[branch] = tree.Model.Nodes.Where(node => node.Branch == branch && node.Path.Length > 0)
                    .Select(node => node.Path).Distinct().ToArray();
            // Applies the scale before building; a host with zero size leaves the scale unchanged.
            FitScreen();
            _header = Text(root, "Header", new Vector2(-40f, 455f), new Vector2(1660f, 46f), 24);
            _header.alignment = TextAnchor.MiddleCenter;

            // Tabs sit at x = (i - 1.5) * 300, which gives -450, -150, 150 and 450; their "?"
            // labels are replaced in SyncTierSections.
            for (int i = 0; i < 4; i++)
            {
                // Copied per iteration so each click handler captures its own tier index.
                int tierIndex = i;
                var button = Button(root, "?", new Vector2((i - 1.5f) * 300f, 505f),
                    new Vector2(280f, 42f), () => SelectTier((AwakeningTier)tierIndex));
                button.transition = Selectable.Transition.None;
                _tabs[i] = button;
                _tabLabels[i] = button.GetComponentInChildren<Text>();
            }

            // RectMask2D clips the tier content to the 1780x620 area.
            var tierViewport = new GameObject("TierViewport", typeof(RectTransform), typeof(RectMask2D));
            tierViewport.transform.SetParent(root, false);
            var tierViewportLayout = (RectTransform)tierViewport.transform;
            tierViewportLayout.anchoredPosition = new Vector2(0f, 60f);
            tierViewportLayout.sizeDelta = new Vector2(1780f, 620f);
            var selectedContent = new GameObject("SelectedTierContent", typeof(RectTransform));
            selectedContent.transform.SetParent(tierViewportLayout, false);
            _content = (RectTransform)selectedContent.transform;
            // Top-centre pivot and anchors make column children hang from the top edge, so node y
            // values are negative.
            _content.pivot = _content.anchorMin = _content.anchorMax = new Vector2(.5f, 1f);
            _content.sizeDelta = new Vector2(1780f, 620f);
            foreach (TreeBranch branch in System.Enum.GetValues(typeof(TreeBranch)))
            {
                var column = GraphGroup(_content, branch + "Column");
                // A CanvasGroup per column lets ApplyColumnFocus dim a whole branch through one
                // alpha value.
                _columns[branch] = column.gameObject.AddComponent<CanvasGroup>();
            }
            var detailsBox = new GameObject("DescriptionBanner", typeof(RectTransform));
            detailsBox.transform.SetParent(root, false);
            var detailsLayout = (RectTransform)detailsBox.transform;
            detailsLayout.anchoredPosition = new Vector2(-105f, -423f);
            detailsLayout.sizeDelta = new Vector2(1320f, 162f);
            _details = Text(detailsBox.transform, "Details", Vector2.zero, Vector2.zero, 17);
            // The details text stretches to the banner with 34 px side padding and best-fit sizes
            // from 14 to 17.
            var detailsText = (RectTransform)_details.transform;
            detailsText.anchorMin = Vector2.zero;
            detailsText.anchorMax = Vector2.one;
            detailsText.offsetMin = new Vector2(34f, 22f);
            detailsText.offsetMax = new Vector2(-34f, -20f);
            _details.alignment = TextAnchor.MiddleCenter;
            _details.resizeTextForBestFit = true;
            _details.resizeTextMinSize = 14;
            _details.resizeTextMaxSize = 17;
            _details.lineSpacing = 1.06f;
            _message = Text(root, "Message", new Vector2(0f, -519f), new Vector2(1740f, 28f), 15);
            _message.alignment = TextAnchor.MiddleCenter;
            _buy = Button(root, "Spend point", new Vector2(760f, -405f), new Vector2(280f, 48f), Purchase);
            _reset = Button(root, "Refund all points", new Vector2(760f, -466f), new Vector2(280f, 44f), Reset);
            BuildEquipPanel(root);
            // Close button anchored to the top-right corner of the canvas and inset 24 px on each
            // axis.
            var closeButton = Button(root, "X", Vector2.zero, new Vector2(46f, 42f), close);
            closeButton.gameObject.name = "HESS_CloseX";
            var closeLayout = (RectTransform)closeButton.transform;
            closeLayout.pivot = closeLayout.anchorMin = closeLayout.anchorMax = Vector2.one;
            closeLayout.anchoredPosition = new Vector2(-24f, -24f);
            closeButton.GetComponentInChildren<Text>().fontSize = 24;

            foreach (TreeBranch branch in System.Enum.GetValues(typeof(TreeBranch)))
            {
                // Initial title positions; SyncTierSections moves the titles when a tier is built.
                float x = SkillTreeLayout.ColumnX(branch);
                var title = Text(root, branch.ToString(), new Vector2(x, 390f), new Vector2(310f, 34f), 22);
                title.text = branch.ToString().ToUpperInvariant();
                title.alignment = TextAnchor.MiddleCenter;
                title.color = BranchColor(branch);
                _columnTitles[branch] = title;
            }
            // Default position for every model node, so Connection can look up any parent even
            // before tab positions are set.
            foreach (var node in tree.Model.Nodes)
                _positions[node.Id] = Position(node);
            // The first Refresh builds the tab, because _renderedTier starts at -1.
            Refresh();
        }

        /// <summary>
        /// Creates one node widget under its tier layer: a clear, clickable root Image sized to the
        /// frame plus 10 px, a frame graphic, a glyph (or a skill icon for active nodes), a rank
        /// label and, for active nodes, a name label.
        /// </summary>
        private void CreateNode(TreeNode node)
        {
            // Frame size by kind: Star 28x28, Passive 44x48, any other kind 66x66.
            Vector2 core = node.Kind == TreeNodeKind.Star ? new Vector2(28f, 28f)
                : node.Kind == TreeNodeKind.Passive ? new Vector2(44f, 48f) : new Vector2(66f, 66f);
            Vector2 bounds = core + new Vector2(10f, 10f);
            GameObject go = new GameObject("TreeNode_" + node.Id,
                typeof(RectTransform), typeof(Image), typeof(Button), typeof(SkillNodeHover));
            // Layer throws if no layer exists for this branch and tier; SyncTierSections creates
            // the layer before it calls this.
            go.transform.SetParent(Layer(node), false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchoredPosition = _positions[node.Id];
            rt.sizeDelta = bounds;
            go.GetComponent<Image>().color = Color.clear;
            Button button = go.GetComponent<Button>();
            button.transition = Selectable.Transition.None;
            // Copied so the click handler captures this node's id.
            string id = node.Id;
            button.onClick.AddListener(() => ClickNode(id));

            var frameObject = new GameObject("Frame", typeof(RectTransform), typeof(SkillNodeFrameGraphic));
            frameObject.transform.SetParent(go.transform, false);
            ((RectTransform)frameObject.transform).sizeDelta = core;
            SkillNodeFrameGraphic frame = frameObject.GetComponent<SkillNodeFrameGraphic>();
            frame.Kind = node.Kind;
            frame.raycastTarget = false;
            // The frame serves as the button's target graphic while the transition stays None.
            button.targetGraphic = frame;

            GameObject glyphObject = new GameObject("Glyph", typeof(RectTransform), typeof(TreeNodeGraphic));
            glyphObject.transform.SetParent(go.transform, false);
            ((RectTransform)glyphObject.transform).sizeDelta = node.Kind == TreeNodeKind.Star
                ? new Vector2(13f, 13f) : new Vector2(20f, 22f);
            TreeNodeGraphic glyph = glyphObject.GetComponent<TreeNodeGraphic>();
            glyph.Kind = node.Kind;
            glyph.raycastTarget = false;
            if (node.Kind == TreeNodeKind.Active)
            {
                // Active nodes show the skill icon inside the frame instead of the glyph.
                glyphObject.SetActive(false);
                GameObject iconGo = new GameObject("SkillIcon", typeof(RectTransform), typeof(Image));
                iconGo.transform.SetParent(go.transform, false);
                ((RectTransform)iconGo.transform).sizeDelta = new Vector2(45f, 45f);
                Image icon = iconGo.GetComponent<Image>();
                icon.raycastTarget = false;
                icon.preserveAspect = true;
                _activeIcons[node.Id] = icon;
            }

            // Rank label sits 11 px below the padded box; for a 76 px active box that is -(38 +
            // 11) = -49, with the name label 29 px lower at -78.
            float labelY = -(bounds.y * .5f + 11f);
            Text rank = Text(go.transform, "Rank", new Vector2(0f, labelY), new Vector2(100f, 18f),
                node.Kind == TreeNodeKind.Active ? 11 : 10);
            rank.alignment = TextAnchor.MiddleCenter;
            var hover = go.GetComponent<SkillNodeHover>();
            hover.Frame = frame;
            Text title = null;
            if (node.Kind == TreeNodeKind.Active)
            {
                title = Text(go.transform, "SkillName", new Vector2(0f, labelY - 29f), new Vector2(148f, 36f), 12);
                title.alignment = TextAnchor.MiddleCenter;
                title.resizeTextForBestFit = true;
                title.resizeTextMinSize = 10;
                title.resizeTextMaxSize = 12;
            }
            // Keeps the widget handles that Refresh repaints.
            _nodes[node.Id] = new NodeView { Button = button, Glyph = glyph, Frame = frame, Rank = rank, Hover = hover, Title = title };
        }

        /// <summary>
        /// Scales the design canvas uniformly so all of it fits in the host rect.
        /// </summary>
        private void FitScreen()
        {
            float width = _viewport.rect.width, height = _viewport.rect.height;
            // Skipped while the host has no size yet; for 1280x1024 the scale is min(0.667, 0.948)
            // = 0.667, so the canvas fills the width and leaves bands above and below.
            if (width > 0f && height > 0f)
                _design.localScale = Vector3.one * Mathf.Min(width / 1920f,
                    height / 1080f);
        }

        /// <summary>
        /// Both helpers return the current family colour whatever branch they are given.
        /// </summary>
        private Color BranchColor(TreeBranch branch) => _familyColor;

        private Color LearnedLinkColor(TreeBranch branch) => _familyColor;

        /// <summary>
        /// Family colour with the given alpha; Refresh and SyncTierSections express node, tab and
        /// link states through this alpha.
        /// </summary>
        private Color FamilyState(float alpha)
        {
            Color color = _familyColor;
            color.a = alpha;
            return color;
        }

        /// <summary>
        /// Gets the button's Outline or adds one, then tints it with the family colour; Refresh
        /// calls this on every pass.
        /// </summary>
        private void TintButtonBorder(Button button)
        {
            Outline border = button.GetComponent<Outline>() ?? button.gameObject.AddComponent<Outline>();
            border.effectColor = _familyColor;
            border.effectDistance = new Vector2(1f, -1f);
        }

        /// <summary>
        /// Layout position from the branch's path index and path count; nodes with an empty Path
        /// pass index -1.
        /// </summary>
        private Vector2 Position(TreeNode node)
        {
            var path = _paths[node.Branch];
            return SkillTreeLayout.Position(node, Array.IndexOf(path, node.Path), path.Length);
        }

        /// <summary>
        /// Class-bound nodes are tested against the current class (empty when there is no data),
        /// other nodes against the family.
        /// </summary>
        private bool Visible(TreeNode node) => _readyForRender && _tree.Model.Visible(node,
            node.ClassId.Length > 0 ? _tree.Data?.Class ?? "" : _tree.Family, _tree.CurrentTier);

        /// <summary>
        /// Zero-size group anchored at the top centre of its parent, so children place relative to
        /// that point.
        /// </summary>
        private static RectTransform GraphGroup(Transform parent, string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(.5f, 1f);
            rt.sizeDelta = Vector2.zero;
            return rt;
        }

        /// <summary>
        /// Key format matches the layerId that SyncTierSections builds from branch and tier.
        /// </summary>
        private RectTransform Layer(TreeNode node)
            => _tierLayers[node.Branch + ":" + node.MinimumTier];

        /// <summary>
        /// Tears down the built tab and rebuilds it through Refresh; used for tab switches and for
        /// class or tier changes seen by Tick.
        /// </summary>
        public void RebuildSkillTree()
        {
            _tree.RefreshClassState();
            // Keeps the selected tab within the tiers earned so far.
            if (_selectedTier > _tree.CurrentTier)
                _selectedTier = AwakeningTier.Base;
            foreach (var column in _columns.Values)
            {
                Transform transform = column.transform;
                for (int i = transform.childCount - 1; i >= 0; i--)
                {
                    // Children are hidden at once because Destroy only takes effect at the end of
                    // the frame, and the rebuild adds new children in the same frame.
                    GameObject child = transform.GetChild(i).gameObject;
                    child.SetActive(false);
                    UnityEngine.Object.Destroy(child);
                }
            }
            // Every lookup keyed by node id is cleared so stale widgets are not repainted and
            // CreateNode starts empty.
            _nodes.Clear();
            _edges.Clear();
            _activeIcons.Clear();
            _displayParents.Clear();
            _tierLayers.Clear();
            _skillByNode.Clear();
            // After a class change, -1 matches no real tier and suppresses the TierRevealed event
            // on this pass. A tier that rises under the same class is still announced.
            if (_visualClass != (_tree.Data?.Class ?? "")) _visibleTier = (AwakeningTier)(-1);
            _visualClass = "";
            // Any open slot, pending refund and double-click state are dropped with the old
            // widgets.
            _openSlot = 0;
            _resetPending = false;
            _lastClickedNode = "";
            _lastNodeClick = float.NegativeInfinity;
            // -1 makes the SyncTierSections inside Refresh build the selected tier again.
            _renderedTier = (AwakeningTier)(-1);
            _focused = false;
            Refresh();
        }

        public void SelectTier(AwakeningTier tier)
        {
            _tree.RefreshClassState();
            // Tabs above the current tier are ignored.
            if (tier < AwakeningTier.Base || tier > _tree.CurrentTier) return;
            // Choosing the tab that is already built does nothing.
            if (_selectedTier == tier && _renderedTier == tier) return;
            _selectedTier = tier;
            RebuildSkillTree();
        }

        /// <summary>
        /// A node belongs on the current tab when visible, of exactly the selected tier, in the
        /// selected class path (or classless).
        /// </summary>
        private bool OnSelectedTab(TreeNode node)
            => Visible(node) && node.MinimumTier == _selectedTier
               && (node.ClassId.Length == 0 || node.ClassId == _tabClassId);

        /// <summary>
        /// Column x for the selected tab: the Base tier uses the layout's column x, while awakened
        /// tiers may remap the branch through the class path and use (index - 2.5) * ColumnSpacing,
        /// so enum index 2 lands half a spacing left of centre.
        /// </summary>
        private float TabColumnX(TreeBranch branch)
        {
            if (_selectedTier == AwakeningTier.Base) return SkillTreeLayout.ColumnX(branch);
            if (AwakenedClassPaths.All.TryGetValue(_tabClassId, out var path)) branch = path.DisplayColumn(branch);
            return ((int)branch - 2.5f) * SkillTreeLayout.ColumnSpacing;
        }

        /// <summary>
        /// Updates tabs, colours and the node-to-skill map on every Refresh, builds the selected
        /// tier's widgets when the built tier differs, and raises TierRevealed on a tier rise.
        /// </summary>
        private void SyncTierSections()
        {
            AwakeningTier maxTier = _tree.CurrentTier;
            _tabClassId = ClassProgression.TierName(_tree.Family, _tree.Branch, (int)_selectedTier);
            // Colour falls back from the tab class to the family, and from the family to gold.
            _familyColor = ClassFamilyColors.For(_tabClassId, ClassFamilyColors.For(_tree.Family, _gold));
            AwakenedClassPaths.All.TryGetValue(_tabClassId, out ClassPathDefinition tabPath);
            for (int i = 0; i < 4; i++)
            {
                // A tab is earned when its index is at most the current tier; alpha is 1 for the
                // selected tab, .65 for other earned tabs and .3 for locked tabs.
                bool earned = i <= (int)maxTier;
                _tabs[i].interactable = earned;
                _tabLabels[i].text = earned
                    ? ClassProgression.TierName(_tree.Family, _tree.Branch, i) : "?";
                _tabs[i].GetComponent<Image>().color = FamilyState(i == (int)_selectedTier ? 1 : earned ? .65f : .3f);
                _tabLabels[i].color = FamilyState(earned ? 1 : .4f);
                _tabs[i].transition = Selectable.Transition.None;
                TintButtonBorder(_tabs[i]);
            }
            _skillByNode.Clear();
            // Maps each skill of the selected tier, family and branch (or with no branch) to its
            // unlock node; a later skill with the same unlock node replaces an earlier one.
            foreach (var skill in _skills)
                if (skill.Tier == _selectedTier && skill.Family == _tree.Family &&
                    (skill.Definition.Branch.Length == 0 || skill.Definition.Branch == _tree.Branch))
                    _skillByNode[skill.Definition.UnlockNodeId] = skill;
            // The widget build below runs only when the built tier differs from the selected tier.
            if (_renderedTier != _selectedTier)
            {
                foreach (var column in _columns)
                {
                    _columnTitles[column.Key].rectTransform.anchoredPosition = new Vector2(TabColumnX(column.Key), 390f);
                    // Attack column titles name the stat focus for listed classes; for the listed
                    // defence, intelligence and agility classes the other columns show their
                    // display-column name, and any unlisted class shows the branch name.
                    _columnTitles[column.Key].text = column.Key == TreeBranch.Attack && (_tabClassId == "Berserker" || _tabClassId == "Warlord" || _tabClassId == "Immortal")
                        ? "ATTACK - " + _tabClassId
                        : column.Key == TreeBranch.Attack && (_tabClassId == "Gladiator" || _tabClassId == "Champion" || _tabClassId == "Conqueror")
                        ? "ATTACK/DEFENSE - " + _tabClassId
                        : _tabClassId == "Protector" || _tabClassId == "Templar" || _tabClassId == "ClericKnight" || _tabClassId == "Guardian" || _tabClassId == "Crusader" || _tabClassId == "Saint" || _tabClassId == "Aegis" || _tabClassId == "DivineKnight" || _tabClassId == "Seraph"
                        ? (column.Key == TreeBranch.Attack ? "DEFENSE - " + _tabClassId : (tabPath?.DisplayColumn(column.Key) ?? column.Key).ToString().ToUpperInvariant())
                        : _tabClassId == "Elementalist" || _tabClassId == "Warlock" || _tabClassId == "Sorcerer" || _tabClassId == "Inquisitor" || _tabClassId == "Archmage" || _tabClassId == "Occultist" || _tabClassId == "HighSorcerer" || _tabClassId == "Arcanist" || _tabClassId == "AbyssLord" || _tabClassId == "AstralSage" || _tabClassId == "Justicar" || _tabClassId == "Arbiter"
                        ? (column.Key == TreeBranch.Attack ? (_tabClassId == "Inquisitor" || _tabClassId == "Justicar" || _tabClassId == "Arbiter" ? "INTELLIGENCE/DEFENSE - " + _tabClassId : "INTELLIGENCE - " + _tabClassId) : (tabPath?.DisplayColumn(column.Key) ?? column.Key).ToString().ToUpperInvariant())
                        : _tabClassId == "Ranger" || _tabClassId == "Beastmaster" || _tabClassId == "Marksman" || _tabClassId == "Assassin" || _tabClassId == "Duelist" || _tabClassId == "Trickster" || _tabClassId == "Pathfinder" || _tabClassId == "BeastLord" || _tabClassId == "Sharpshooter" || _tabClassId == "Windrunner" || _tabClassId == "PrimalKing" || _tabClassId == "Deadeye" || _tabClassId == "Shadowblade" || _tabClassId == "Blademaster" || _tabClassId == "Phantom" || _tabClassId == "NightReaper" || _tabClassId == "SwordSaint" || _tabClassId == "VoidWalker"
                        ? (column.Key == TreeBranch.Attack ? (_tabClassId == "Beastmaster" || _tabClassId == "BeastLord" || _tabClassId == "PrimalKing" ? "AGILITY/DEFENSE - " + _tabClassId : "AGILITY - " + _tabClassId) : (tabPath?.DisplayColumn(column.Key) ?? column.Key).ToString().ToUpperInvariant())
                        : column.Key.ToString().ToUpperInvariant();
                    string layerId = column.Key + ":" + _selectedTier;
                    // Keeps this branch's nodes on the tab; active nodes without a mapped skill
                    // are not built.
                    var nodes = _tree.Model.Nodes.Where(node => node.Branch == column.Key && OnSelectedTab(node) && (node.Kind != TreeNodeKind.Active || _skillByNode.ContainsKey(node.Id))).ToArray();
                    var tierLayer = GraphGroup(column.Value.transform, "SelectedClassPath");
                    _tierLayers[layerId] = tierLayer;
                    // A column with no nodes shows a placeholder label instead.
                    if (nodes.Length == 0)
                    {
                        var empty = Text(tierLayer, "EmptyTier", new Vector2(TabColumnX(column.Key), -100f), new Vector2(280f, 30f), 14);
                        empty.text = "No skills in this tier";
                        empty.alignment = TextAnchor.MiddleCenter;
                        empty.color = _locked;
                    }
                    // Every position is set before any link is drawn, because Connection reads
                    // both endpoints from _positions.
                    for (int i = 0; i < nodes.Length; i++)
                    {
                        var node = nodes[i];
                        Vector2 relative = Position(node);
                        // Base compresses y to 82 percent; awakened tiers use the path depth, or
                        // when no path is defined, 150 + i * 180 downward, so the first node sits
                        // at -150 and the second at -330.
                        _positions[node.Id] = _selectedTier == AwakeningTier.Base
                            ? new Vector2(relative.x, relative.y * .82f) : new Vector2(TabColumnX(node.Branch), -(tabPath?.Depth(node) ?? 150f + i * 180f));
                        // Active nodes move 18 px lower.
                        if (node.Kind == TreeNodeKind.Active) _positions[node.Id] += new Vector2(0f, -18f);
                    }
                    foreach (var node in nodes)
                    {
                        // With a class path, each active node gets a link from its gate node and
                        // records that gate for Refresh.
                        if (tabPath != null && node.Kind == TreeNodeKind.Active)
                        {
                            string gate = tabPath.Gate(node.Id);
                            _edges[node.Id + ":@tierpath"] = Connection(node, gate);
                            _displayParents[node.Id] = gate;
                        }
                        // Parent links are drawn only when the parent is on the tab and in the
                        // same branch.
                        foreach (string parentId in node.Parents)
                            if (OnSelectedTab(Find(parentId)) && Find(parentId).Branch == node.Branch)
                                _edges[node.Id + ":" + parentId] = Connection(node, parentId);
                        // Nodes with several parents get a junction stem when any parent is on the
                        // tab.
                        if (node.Parents.Count > 1 && node.Parents.Any(parent => OnSelectedTab(Find(parent))))
                            _edges[node.Id + ":@junction"] = JunctionStem(node);
                        CreateNode(node);
                    }
                }
                _renderedTier = _selectedTier;
                // After a build the selection moves to the first built node in model order.
                var first = _tree.Model.Nodes.FirstOrDefault(node => _nodes.ContainsKey(node.Id));
                if (first != null) _selected = first.Id;
            }
            // Fires only on a real increase after the first sync; the -1 set on a rebuild after a
            // class change keeps it from announcing a tier.
            if (_visibleTier >= 0 && maxTier > _visibleTier)
                TierRevealed?.Invoke(maxTier);
            // Recorded so the next sync can detect a tier rise and Tick can detect a class or tier
            // change.
            _visibleTier = maxTier;
            _visualClass = _tree.Data?.Class ?? "";
        }

        /// <summary>
        /// Builds the loadout bar: five slot buttons at x = (i - 2) * 278, from -556 to 556, each
        /// with a sliced background, a name label, an icon and a frame.
        /// </summary>
        private void BuildEquipPanel(Transform root)
        {
            GameObject panelObject = new GameObject("ActiveCombatLoadout", typeof(RectTransform));
            panelObject.transform.SetParent(root, false);
            var panel = (RectTransform)panelObject.transform; panel.anchoredPosition = new Vector2(0, -296); panel.sizeDelta = new Vector2(1480, 98);
            _clearSlot = Button(root, "Clear selected slot", new Vector2(0, -235), new Vector2(260, 36), ClearOpenSlot);
            // The clear button stays hidden until RefreshEquipPanel sees slot 3, 4 or 5 open.
            _clearSlot.gameObject.SetActive(false);
            for (int i = 0; i < 5; i++)
            {
                // Copied as a one-based slot number for the click handler.
                int slot = i + 1;
                var button = Button(panel, "", new Vector2((i - 2) * 278, 0), new Vector2(264, 78), () => ClickSlot(slot));
                var buttonImage = button.GetComponent<Image>();
                // The button's own image is cleared; the background inserted as first sibling
                // draws behind the label.
                buttonImage.sprite = null;
                buttonImage.color = Color.clear;
                var slotBackgroundObject = new GameObject("SlotBackground", typeof(RectTransform), typeof(Image));
                slotBackgroundObject.transform.SetParent(button.transform, false);
                slotBackgroundObject.transform.SetAsFirstSibling();
                var slotBackground = (RectTransform)slotBackgroundObject.transform;
                slotBackground.anchorMin = Vector2.zero; slotBackground.anchorMax = Vector2.one; slotBackground.offsetMin = Vector2.zero; slotBackground.offsetMax = Vector2.zero;
                var slotBackgroundImage = slotBackgroundObject.GetComponent<Image>();
                slotBackgroundImage.sprite = SkillVisualAssets.SlotBackground; slotBackgroundImage.color = new Color(.28f, .25f, .21f, 1f); slotBackgroundImage.type = Image.Type.Sliced; slotBackgroundImage.pixelsPerUnitMultiplier = 10f; slotBackgroundImage.raycastTarget = false;
                button.transition = Selectable.Transition.None; _slotButtons[i] = button;
                Text slotLabel = button.GetComponentInChildren<Text>();
                slotLabel.rectTransform.anchoredPosition = new Vector2(29, 0); slotLabel.rectTransform.sizeDelta = new Vector2(194, 66); slotLabel.fontSize = 14; _slotNames[i] = slotLabel;
                GameObject iconObject = new GameObject("EquippedIcon", typeof(RectTransform), typeof(Image));
                iconObject.transform.SetParent(button.transform, false); ((RectTransform)iconObject.transform).anchoredPosition = new Vector2(-101, 0); ((RectTransform)iconObject.transform).sizeDelta = new Vector2(44, 44);
                _slotIcons[i] = iconObject.GetComponent<Image>(); _slotIcons[i].raycastTarget = false; _slotIcons[i].preserveAspect = true;
                GameObject frameObject = new GameObject("IconFrame", typeof(RectTransform), typeof(SkillNodeFrameGraphic));
                frameObject.transform.SetParent(button.transform, false); var iconFrame = (RectTransform)frameObject.transform; iconFrame.anchoredPosition = new Vector2(-101, 0); iconFrame.sizeDelta = new Vector2(52, 52);
                SkillNodeFrameGraphic frame = frameObject.GetComponent<SkillNodeFrameGraphic>(); _slotFrames[i] = frame; frame.Kind = TreeNodeKind.Active; frame.raycastTarget = false; frame.SetState(_gold, false, false);
                // Moved last so the icon draws above its frame.
                iconObject.transform.SetAsLastSibling();
            }
        }

        /// <summary>
        /// Repaints slot icons and frames and sets which slot buttons can be clicked from the
        /// resolved loadout, the selected skill and the open slot.
        /// </summary>
        private void RefreshEquipPanel()
        {
            var classReady = _tree.TryGetClassState(out var classState);
            // Without class state every slot reads as empty.
            var slots = classReady ? _loadout.ResolveAll(classState) : null;
            // The selection counts as learned only when it maps to a skill and that skill is
            // unlocked for the class.
            var selected = SelectedSkill(); bool learned = selected != null && classReady && _tree.IsSkillUnlocked(selected, classState);
            for (int slot = 1; slot <= 5; slot++)
            {
                // The ultimate counts as unlocked when slot 5 resolves to a skill.
                bool ultimateUnlocked = slots?[4] != null;
                var assigned = slots?[slot - 1];
                var label = _slotNames[slot - 1];
                label.text = slot switch { 1 => "Skill 1 (Mouse 4)", 2 => "Skill 2 (Mouse 5)", 3 => "Skill 3 (Block+Mouse 4)", 4 => "Skill 4 (Block+Mouse 5)", _ => "Slot 5 (Ultimate)" };
                _slotNames[slot - 1].supportRichText = false;
                _slotIcons[slot - 1].sprite = assigned == null ? SkillVisualAssets.Menu : SkillVisualAssets.Icon(assigned);
                // The slot 5 icon is greyed while the ultimate is not unlocked.
                _slotIcons[slot - 1].color = slot == 5 && !ultimateUnlocked ? new Color(.3f, .3f, .3f) : Color.white;
                _slotFrames[slot - 1].SetState(ClassFamilyColors.For(assigned?.Family ?? _tree.Family, _familyColor), assigned != null, _openSlot == slot);
                var button = _slotButtons[slot - 1];
                // Slot 5 accepts only a learned ultimate with no slot open; slots 1-4 with no slot
                // open need an assigned skill or a learned selection of a role they accept; with a
                // slot open, a slot must accept the opened skill's role.
                button.interactable = _tree.CanEdit && (slot >= 5
                    ? _openSlot == 0 && ultimateUnlocked && learned && selected.Role == SkillRole.Ultimate
                    : _openSlot == 0 ? assigned != null || learned && SkillLoadoutRules.Accepts((SkillSlot)slot, selected.Role)
                      : _loadout.Resolve((SkillSlot)_openSlot, classState) is ActiveSkill opened
                        && SkillLoadoutRules.Accepts((SkillSlot)slot, opened.Role));
            }
            // Clearing is offered only for slots 3 to 5.
            _clearSlot.gameObject.SetActive(_openSlot >= 3);
            _clearSlot.interactable = _tree.CanEdit && _openSlot >= 3;
        }

        /// <summary>
        /// A second click on the same node within 0.32 s of unscaled time buys it; clearing the
        /// last node id means a third click starts a new pair instead of buying again.
        /// </summary>
        private void ClickNode(string id)
        {
            float now = Time.unscaledTime;
            bool learnGesture = _lastClickedNode == id && now - _lastNodeClick <= .32f;
            _lastClickedNode = learnGesture ? "" : id;
            _lastNodeClick = now;
            Select(id);
            if (learnGesture) Purchase();
        }

        /// <summary>
        /// Clears the open slot, reports the result and closes the slot.
        /// </summary>
        private void ClearOpenSlot()
        {
            if (_openSlot == 0 || !_tree.TryGetClassState(out var classState)) return;
            _message.text = _loadout.Clear(classState, (SkillSlot)_openSlot, out string reason)
                ? "Slot cleared." : VisibleMessage(reason);
            _openSlot = 0; Refresh();
        }

        /// <summary>
        /// Handles a slot click in three ways: finish a pending swap, open the slot, or equip the
        /// selected skill.
        /// </summary>
        private void ClickSlot(int slot)
        {
            if (!_tree.CanEdit || !_tree.TryGetClassState(out var classState)) return;
            var target = _loadout.Resolve((SkillSlot)slot, classState);
            // With a slot open, clicking it again only closes it, and clicking another slot
            // assigns the opened skill there.
            if (_openSlot != 0)
            {
                int source = _openSlot; _openSlot = 0;
                if (source != slot)
                {
                    var opened = _loadout.Resolve((SkillSlot)source, classState);
                    if (opened != null)
                        _message.text = _loadout.AssignSkill(classState, (SkillSlot)slot, opened.Id, out string reason)
                            ? "Skills swapped." : VisibleMessage(reason);
                }
                Refresh(); return;
            }
            var selected = SelectedSkill();
            // A filled slot 1-4 opens for swap or clear when the selection is missing, is that
            // same skill, has a role the slot rejects or is not learned; otherwise the selected
            // skill is equipped.
            if (slot < 5 && target != null && (selected == null || selected.Id == target.Id
                || !SkillLoadoutRules.Accepts((SkillSlot)slot, selected.Role) || !_tree.IsSkillUnlocked(selected, classState)))
            { _openSlot = slot; _message.text = slot <= 2 ? $"Attack {slot} selected: click the other attack slot to swap." : $"Skill {slot} selected: clear it or replace it with a learned skill of the same role."; Refresh(); return; }
            Equip((SkillSlot)slot);
        }

        /// <summary>
        /// Dims every column except the selected node's to 0.6 alpha while focused, and sets the
        /// column titles to match.
        /// </summary>
        private void ApplyColumnFocus()
        {
            var branch = Find(_selected).Branch;
            foreach (var column in _columns)
            {
                float alpha = _focused && column.Key != branch ? .6f : 1f;
                // Alpha is written only when it changes.
                if (column.Value.alpha != alpha) column.Value.alpha = alpha;
                Color color = BranchColor(column.Key);
                color.a = alpha;
                _columnTitles[column.Key].color = color;
            }
        }

        // The visible edge is a cubic Bézier from the parent's bottom to the child's top.
        private SkillBezierLineGraphic Connection(TreeNode node, string parentId)
        {
            // Start is the parent's bottom edge and end the child's top edge, each offset by the
            // node radius.
            var parent = Find(parentId);
            var start = _positions[parentId];
            var end = _positions[node.Id];
            start += Vector2.down * NodeRadius(parent);
            end += Vector2.up * NodeRadius(node);
            if (_selectedTier == AwakeningTier.Base && node.Parents.Count > 1)
                // Multi-parent children enter through their junction port/stem.
                end = _positions[node.Id] + Vector2.up * (NodeRadius(node) + 20f);
            // A gentle S curve keeps the upstream/downstream flow without looking heavy.
            Vector2 delta = end - start;
            // Control points sit halfway along the vertical gap, giving vertical tangents at both
            // ends; from (0,-100) to (120,-300) they are (0,-200) and (120,-200).
            Vector2 c1 = start + Vector2.up * delta.y * .5f, c2 = end - Vector2.up * delta.y * .5f;
            GameObject linkObject = new GameObject("Link_" + parentId + "_" + node.Id,
                typeof(RectTransform), typeof(SkillBezierLineGraphic));
            linkObject.transform.SetParent(Layer(node), false);
            var link = (RectTransform)linkObject.transform;
            link.pivot = link.anchorMin = link.anchorMax = Vector2.one * .5f;
            link.sizeDelta = Vector2.zero;
            var curve = linkObject.GetComponent<SkillBezierLineGraphic>();
            curve.raycastTarget = false;
            curve.StartPoint = start; curve.ControlPoint1 = c1; curve.ControlPoint2 = c2; curve.EndPoint = end;
            return curve;
        }

        /// <summary>
        /// Short stem from 20 px above the node's top edge down to the edge, where Base-tier links
        /// from several parents meet.
        /// </summary>
        private SkillBezierLineGraphic JunctionStem(TreeNode node)
        {
            GameObject go = new GameObject("Junction_" + node.Id, typeof(RectTransform), typeof(SkillBezierLineGraphic));
            go.transform.SetParent(Layer(node), false);
            ((RectTransform)go.transform).sizeDelta = Vector2.zero;
            var line = go.GetComponent<SkillBezierLineGraphic>();
            line.raycastTarget = false;
            line.StartPoint = _positions[node.Id] + Vector2.up * (NodeRadius(node) + 20f);
            line.EndPoint = _positions[node.Id] + Vector2.up * NodeRadius(node);
            // Control points at one third and two thirds of the segment keep the stem straight.
            line.ControlPoint1 = Vector2.Lerp(line.StartPoint, line.EndPoint, .33f);
            line.ControlPoint2 = Vector2.Lerp(line.StartPoint, line.EndPoint, .66f);
            return line;
        }

        /// <summary>
        /// Radii 15, 25 and 35 offset link ends to the edges of star, passive and other nodes.
        /// </summary>
        private static float NodeRadius(TreeNode node)
            => node.Kind == TreeNodeKind.Star ? 15f : node.Kind == TreeNodeKind.Passive ? 25f : 35f;

        /// <summary>
        /// Creates a non-interactive label in the view's ink colour and font with a dark drop
        /// shadow; rich text is off, so text shows as written.
        /// </summary>
        private Text Text(Transform parent, string name, Vector2 position, Vector2 size, int fontSize)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Text), typeof(Shadow));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchoredPosition = position;
            rt.sizeDelta = size;
            var text = go.GetComponent<Text>();
            text.font = _font;
            text.fontSize = fontSize;
            text.color = _ink;
            text.raycastTarget = false;
            text.supportRichText = false;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            var shadow = go.GetComponent<Shadow>();
            shadow.effectColor = new Color(0, 0, 0, .8f);
            shadow.effectDistance = new Vector2(1, -1);
            return text;
        }

        /// <summary>
        /// Creates a button with a dark fill, a centred label and the shared button style, calling
        /// action on click.
        /// </summary>
        private Button Button(Transform parent, string label, Vector2 position, Vector2 size, Action action)
        {
            GameObject go = new GameObject("TreeButton", typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchoredPosition = position;
            rt.sizeDelta = size;
            go.GetComponent<Image>().color = new Color(.22f, .18f, .12f, 1f);
            Button button = go.GetComponent<Button>();
            button.onClick.AddListener(() => action());
            Text text = Text(go.transform, "Label", Vector2.zero, size, 17);
            text.alignment = TextAnchor.MiddleCenter;
            text.text = label;
            SkillVisualAssets.ApplyButton(button);
            return button;
        }

        /// <summary>
        /// Selecting a node closes any open slot, cancels a pending refund and turns on column
        /// focus.
        /// </summary>
        private void Select(string id)
        {
            _openSlot = 0;
            _selected = id;
            _focused = true;
            _resetPending = false;
            Refresh();
        }

        /// <summary>
        /// Tries to buy the selected node and shows the result; any buy attempt cancels a pending
        /// refund.
        /// </summary>
        private void Purchase()
        {
            _message.text = _tree.Buy(_selected, out string reason) ? "Node upgraded." : VisibleMessage(reason);
            _resetPending = false;
            Refresh();
        }

        /// <summary>
        /// The first click only arms the refund and shows a warning; the second click refunds
        /// everything.
        /// </summary>
        private void Reset()
        {
            if (!_resetPending)
            {
                _resetPending = true;
                _message.text = "Click Refund again to confirm. All invested points will be returned.";
                return;
            }
            _message.text = _tree.Reset(out string reason) ? "All points refunded." : VisibleMessage(reason);
            _resetPending = false;
            Refresh();
        }

        /// <summary>
        /// Active skill mapped to the selected node for the current tab, or null.
        /// </summary>
        private ActiveSkill SelectedSkill() => _skillByNode.TryGetValue(_selected, out var skill) ? skill : null;

        /// <summary>
        /// Assigns the selected skill to the slot; listed mechanics report the display name, other
        /// skills their id.
        /// </summary>
        private void Equip(SkillSlot slot)
        {
            ActiveSkill skill = SelectedSkill();
            if (!_tree.CanEdit)
            {
                _message.text = "Wait 10 seconds out of combat to change your loadout.";
                return;
            }
            if (skill == null || !_tree.TryGetClassState(out var classState))
            {
                _message.text = "Select an unlocked active skill.";
                return;
            }
            _message.text = _loadout.AssignSkill(classState, slot, skill.Id, out string reason)
                ? $"{(IsVisibleMechanic(skill) ? skill.DisplayName : skill.Id)} equipped to Skill {(int)slot}." : VisibleMessage(reason);
            Refresh();
        }

        /// <summary>
        /// Rebuilds on a class or tier change, otherwise refreshes on a new revision, otherwise
        /// updates only the header; buttons and loadout bar are updated on every call.
        /// </summary>
        public void Tick()
        {
            FitScreen();
            if (_visualClass != (_tree.Data?.Class ?? "") || _visibleTier != _tree.CurrentTier)
                RebuildSkillTree();
            else if (_lastRevision != _tree.Revision) Refresh();
            else _header.text = Header();
            _buy.interactable = _tree.CanEdit && _tree.CanBuyNode(_selected, out _);
            _reset.interactable = _tree.CanEdit && _tree.Model.Spent(_tree.Data) > 0;
            RefreshEquipPanel();
        }

        /// <summary>
        /// Shows the service status until ready, then class, level and free and earned points.
        /// </summary>
        private string Header() => !_tree.Ready
            ? _tree.Status
            : $"{_tree.Data.Class}  |  MMO Lv.{_tree.Level}  |  Skill points: {_tree.Model.Available(_tree.Data)} free / {_tree.Data.EarnedPoints} earned";

        /// <summary>
        /// Repaints the whole view from service state and records the revision so Tick skips repeat
        /// work.
        /// </summary>
        public void Refresh()
        {
            _readyForRender = _tree.Ready;
            _lastRevision = _tree.Revision;
            // Runs first so the tab's nodes and skill map exist before the selection is checked
            // and repainted.
            SyncTierSections();
            if (!OnSelectedTab(Find(_selected))) _selected = "attack.power.star1";
            _header.text = Header();
            _header.color = _familyColor;
            TintButtonBorder(_buy); TintButtonBorder(_reset); TintButtonBorder(_clearSlot);
            ApplyColumnFocus();
            foreach (var node in _tree.Model.Nodes)
            {
                // Nodes not built for the current tab have no widget and are skipped.
                if (!_nodes.TryGetValue(node.Id, out var view)) continue;
                bool visible = OnSelectedTab(node);
                view.Button.gameObject.SetActive(visible);
                int rank = _tree.Data != null ? _tree.Model.Rank(_tree.Data, node.Id) : 0;
                bool purchasable = _readyForRender && _tree.CanBuyNode(node.Id, out _);
                // Learned or buyable nodes draw at full alpha; all others at .45.
                Color state = FamilyState(rank > 0 || purchasable ? 1f : .45f);
                view.Frame.SetState(state, rank > 0, node.Id == _selected);
                view.Glyph.color = state;
                view.Hover.SetLearnable(purchasable);
                if (_activeIcons.TryGetValue(node.Id, out Image icon))
                {
                    // Active icons show the menu sprite unless the node maps to a skill.
                    icon.sprite = SkillVisualAssets.Menu;
                    if (_skillByNode.TryGetValue(node.Id, out ActiveSkill activeSkill))
                        icon.sprite = SkillVisualAssets.Icon(activeSkill);
                    icon.color = rank > 0 ? Color.white
                        : purchasable ? new Color(.92f, .92f, .9f)
                        : new Color(.27f, .28f, .3f, .9f);
                }
                if (view.Title != null) { view.Title.text = _skillByNode.TryGetValue(node.Id, out var classSkill) ? classSkill.DisplayName : node.Title; view.Title.color = state; }
                // Stars show "rank/max" once learned and nothing before; other kinds show
                // "Learned" or their cost, e.g. "2 SP".
                view.Rank.text = node.Kind == TreeNodeKind.Star
                    ? rank > 0 ? $"{rank}/{node.MaxRank}" : string.Empty
                    : rank > 0 ? "Learned" : $"{node.Cost} SP";
                // Awakened active nodes get the tier name in front.
                if (node.Kind == TreeNodeKind.Active && node.MinimumTier > AwakeningTier.Base)
                    view.Rank.text = node.MinimumTier + "  " + view.Rank.text;
                view.Rank.color = state;
                if (_displayParents.TryGetValue(node.Id, out string gate)
                    && _edges.TryGetValue(node.Id + ":@tierpath", out var tierLine))
                {
                    bool learned = rank > 0 && _tree.Data != null && _tree.Model.Rank(_tree.Data, gate) > 0;
                    // A gate link lights up only when both the node and its gate are learned.
                    tierLine.SetState(learned ? LearnedLinkColor(node.Branch) : FamilyState(.3f), learned ? 2.5f : 1.4f, learned ? 1 : 0);
                }
                foreach (string parentId in node.Parents)
                {
                    var parent = Find(parentId);
                    bool parentVisible = OnSelectedTab(parent);
                    int parentRank = _tree.Data != null ? _tree.Model.Rank(_tree.Data, parentId) : 0;
                    if (_edges.TryGetValue(node.Id + ":" + parentId, out var line))
                    {
                        // Learned child and parent give a solid 2.5 link; a learned parent alone
                        // gives a 2 link at .7 alpha; otherwise a faint 1.4 link.
                        line.gameObject.SetActive(visible && parentVisible);
                        if (rank > 0 && parentRank > 0) line.SetState(LearnedLinkColor(node.Branch), 2.5f, 1f);
                        else if (parentRank > 0) line.SetState(FamilyState(.7f), 2f, .28f);
                        else line.SetState(FamilyState(.3f), 1.4f, 0f);
                    }
                }
                if (_edges.TryGetValue(node.Id + ":@junction", out var stem))
                {
                    stem.gameObject.SetActive(visible);
                    // The stem brightens to .7 alpha once any parent is learned, and goes solid
                    // once the node itself is learned.
                    bool anyParentLearned = _tree.Data != null && node.Parents.Any(parent => _tree.Model.Rank(_tree.Data, parent) > 0);
                    stem.SetState(rank > 0 ? LearnedLinkColor(node.Branch) : FamilyState(anyParentLearned ? .7f : .3f), rank > 0 ? 2.5f : 1.4f, rank > 0 ? 1 : 0);
                }
            }
            var selected = Find(_selected);
            int selectedRank = _tree.Data != null ? _tree.Model.Rank(_tree.Data, selected.Id) : 0;
            StringBuilder text = new StringBuilder();
            // Listed mechanics show the skill's name and description in place of the node's.
            bool taughtAttack = _skillByNode.TryGetValue(selected.Id, out var taughtSkill) && IsVisibleMechanic(taughtSkill);
            string selectedTitle = taughtAttack ? taughtSkill.DisplayName : selected.Title;
            text.AppendLine($"{selectedTitle}  |  {selected.Branch} / {selected.Kind}  |  {(selected.Kind == TreeNodeKind.Active ? selectedRank > 0 ? "Learned" : "Not learned" : "Rank " + selectedRank + "/" + selected.MaxRank)}  |  Cost {selected.Cost} SP");
            text.AppendLine(taughtAttack ? taughtSkill.Description : selected.Kind == TreeNodeKind.Star
                ? TreeBonuses.StarDescription(selected, _tree.Family) : selected.Description);
            // With several parents any one of them unlocks the node, which the label spells out.
            if (selected.Parents.Count > 0)
                text.AppendLine((selected.Parents.Count > 1 ? "Any ONE previous node: " : "Previous node: ")
                    + string.Join(" / ", selected.Parents.Select(parent => Find(parent).Title)));
            if (selected.RequiredBranchProgress > 0f)
                text.AppendLine($"Requires {selected.RequiredBranchProgress:P0} base passive branch progression (active purchases do not count).");
            if (selected.RequiredInvestment > 0)
                text.AppendLine($"Requires {selected.RequiredInvestment} points in {selected.Branch}.");
            if (selected.RequiredPathInvestment > 0)
                text.AppendLine($"Requires {selected.RequiredPathInvestment} points in {selected.Path} (other paths do not count).");
            if (selected.Kind == TreeNodeKind.Active)
                foreach (var skill in _skills)
                    if (skill.Family == _tree.Family && skill.Definition.UnlockNodeId == selected.Id &&
                        (skill.Definition.Branch.Length == 0 || skill.Definition.Branch == _tree.Branch))
                    {
                        // Costs are scaled by the optional scale functions, e.g. a base cost of 20
                        // with scale 1.5 shows 30.
                        float stamina = skill.StaminaCost.Value * (skill.StaminaCostScale?.Invoke() ?? 1f);
                        float eitr = skill.EitrCost.Value * (skill.EitrCostScale?.Invoke() ?? 1f);
                        string placement = skill.Role == SkillRole.Ultimate
                            ? "Dedicated Ultimate - " + _binding(5)
                            : "Learn, then equip in the matching role slot below";
                        text.AppendLine(($"{(IsVisibleMechanic(skill) ? skill.DisplayName : skill.Id)}  |  {placement}  |  {skill.Description}"));
                        text.AppendLine($"Cost {stamina:0.#} stamina / {eitr:0.#} eitr  |  Cooldown {skill.Cooldown.Value:0.#}s");
                        if (skill.Definition.RequiresUltimateQuest)
                            text.AppendLine("Mythic quest status: " + (_tree.Data?.IsUltimateQuestCompleted == true ? "Completed" : "Not completed"));
                    }
            _details.text = text.ToString();
            _buy.interactable = _tree.CanEdit && _tree.CanBuyNode(selected.Id, out _);
            _reset.interactable = _tree.CanEdit && _tree.Model.Spent(_tree.Data) > 0;
            RefreshEquipPanel();
            // Later assignments win: the reason a node cannot be bought replaces the edit-lock
            // message.
            if (_tree.Ready && !_tree.CanEdit) _message.text = "Wait 10 seconds out of combat to change the tree.";
            if (_tree.Ready && !_buy.interactable && selectedRank < selected.MaxRank)
            {
                if (!_tree.CanBuyNode(selected.Id, out string reason)) _message.text = VisibleMessage(reason);
            }
        }

        /// <summary>
        /// True for base class skills and for ids accepted by any of the listed rule checks; these
        /// show their display name, other skills their id.
        /// </summary>
        private static bool IsVisibleMechanic(ActiveSkill skill) => skill is BaseClassSkill || BerserkerSkillRules.IsFirstAwakeAttack(skill.Id)
                || GladiatorSkillRules.IsFirstAwakeAttack(skill.Id)
                || ProtectorSkillRules.IsFirstAwakeAttack(skill.Id)
                || ElementalistSkillRules.IsFirstAwakeAttack(skill.Id)
                || WarlockSkillRules.IsFirstAwakeAttack(skill.Id)
                || SorcererSkillRules.IsFirstAwakeAttack(skill.Id)
                || RangerSkillRules.IsFirstAwakeAttack(skill.Id)
                || BeastmasterSkillRules.IsFirstAwakeAttack(skill.Id)
                || MarksmanSkillRules.IsFirstAwakeAttack(skill.Id)
                || AssassinSkillRules.IsFirstAwakeAttack(skill.Id)
                || DuelistSkillRules.IsFirstAwakeAttack(skill.Id)
                || TricksterSkillRules.IsFirstAwakeAttack(skill.Id)
                || TemplarSkillRules.IsFirstAwakeAttack(skill.Id)
                || InquisitorSkillRules.IsFirstAwakeAttack(skill.Id)
                || ClericKnightSkillRules.IsFirstAwakeAttack(skill.Id)
                || SecondWarriorSkillRules.IsSecondAttack(skill.Id)
                || SecondMageSkillRules.IsSecondAttack(skill.Id)
                || SecondHunterSkillRules.IsSecondAttack(skill.Id)
                || SecondRogueSkillRules.IsSecondAttack(skill.Id)
                || SecondPaladinSkillRules.IsSecondAttack(skill.Id)
                || MythicWarriorSkillRules.IsUltimate(skill.Id)
                || MythicMageSkillRules.IsUltimate(skill.Id)
                || MythicHunterSkillRules.IsUltimate(skill.Id)
                || MythicRogueSkillRules.IsUltimate(skill.Id)
                || MythicPaladinSkillRules.IsUltimate(skill.Id);

        /// <summary>
        /// One specific reason is shown as an empty message; all others pass through.
        /// </summary>
        private static string VisibleMessage(string reason)
            => reason == "Learn the connected previous node first." ? "" : reason;

        /// <summary>
        /// Throws for ids not in the model, so every id it is given must be a model node.
        /// </summary>
        private TreeNode Find(string id)
        {
            if (_nodeIndex.TryGetValue(id, out var node)) return node;
            throw new InvalidOperationException("Unknown UI node: " + id);
        }

        /// <summary>
        /// Handles to one node's widgets, which Refresh repaints.
        /// </summary>
        private sealed class NodeView
        {
            public Button Button;
            public TreeNodeGraphic Glyph;
            public SkillNodeFrameGraphic Frame;
            public Text Rank;
            public Text Title;
            public SkillNodeHover Hover;
        }
    }
}
