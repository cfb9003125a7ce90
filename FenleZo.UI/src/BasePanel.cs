/*
 * A base menu that opens over a dimming scrim, with an info tab and a cooking tab that share one
 * window. Open stores the Sim and the base in `_anchor`, selects the tab last used, refreshes and
 * places the window; Tick then repeats the refresh and placement every half second while a base is
 * open. The info tab actions (rename, set main, upgrade, revive) first check GuestBlocked, then
 * call into the Sim, fire OnChange and refresh, as the cook actions (queue, collect) do too.
 * Labels, revive buttons and cooking rows are built once or pooled and only rewritten when their
 * text or state changes. CloseMenu clears `_anchor`, which makes IsOpen false and stops Tick.
 */
using System;
using System.Collections.Generic;
using System.Text;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.Sim;
using UnityEngine;
using UnityEngine.UIElements;
using Base = FenleZo.Sim.Base;

namespace FenleZo.UI
{
 public sealed class BasePanel:UIPanel,IUIWindow
 {
  /// <summary>
  /// REFRESH is the number of seconds between Tick refreshes. COOK_HOST is the one host key used to
  /// list recipes, resolve queued jobs and find the base's craft host.
  /// </summary>
  const float REFRESH=0.5f;const string COOK_HOST="campfire";
  /// <summary>
  /// `_anchor` being null is the closed state. `_cookTab` survives CloseMenu, so the next Open
  /// shows the same tab. `_nameFocused` stops refreshes from overwriting text while the player
  /// types.
  /// </summary>
  Sim.Sim _sim;Base _anchor;bool _cookTab;float _cd;bool _nameFocused;
  VisualElement _scrim,_menu,_infoBox,_cookBox;
  Label _titleLbl,_tierLbl;CategoryTabs _tabs;
  Label _specLbl,_traderLbl,_settlerLbl,_fallenLbl,_costLbl,_maxLbl;
  TextField _nameField;Button _renameBtn,_tradeBtn,_mainBtn,_upgradeBtn;
  VisualElement _fallenRow,_costRow;
  /// <summary>
  /// Pooled revive buttons, reused by index and grown on demand by ReviveAt.
  /// </summary>
  readonly List<Button> _reviveBtns=new List<Button>(4);
  readonly List<CookRow> _cookRows=new List<CookRow>(8);
  /// <summary>
  /// `_cookRecipes` and `_cookRows` are filled once in BuildCookTab and stay index-aligned.
  /// </summary>
  readonly List<Recipe> _cookRecipes=new List<Recipe>(8);
  VisualElement _cookGrid,_prog,_progFill,_collect;Label _progLbl,_collectLbl,_cookHint;
  readonly StringBuilder _sb=new StringBuilder(96);
  public Func<float,float,Vector2> ScreenPosOf;public Action OnChange;public Action<Sim.Sim> OnOpenTrade;
  /// <summary>
  /// IsOpen is derived from `_anchor` and not stored separately, so CloseMenu is the only place
  /// that needs to clear it.
  /// </summary>
  public override int Z=>47;public int Priority=>47;public bool IsOpen=>_anchor!=null;
  public void Close(){CloseMenu();}

  /// <summary>
  /// One cooking recipe tile. Afford starts true, so a tile keeps full opacity until a refresh
  /// finds it unaffordable.
  /// </summary>
  sealed class CookRow
  {
   public VisualElement Wrap,Pill,In;public Label Ic,Secs;
   public readonly List<MatSpan> Mats=new List<MatSpan>(4);
   public Recipe Rc;public string Tip;public bool Afford=true;
  }
  /// <summary>
  /// One input ingredient inside a tile. The MinValue and -1 starting values never match real
  /// counts, so the first RefreshCook always writes the text and colour.
  /// </summary>
  sealed class MatSpan
  {
   public VisualElement E;public Label Icon,Num;
   public int LastHave=int.MinValue,LastQty=int.MinValue,OkState=-1;
  }

  /// <summary>
  /// Builds the hidden root, then the scrim, then the window. The scrim picks pointer events, so
  /// clicks outside the window don't reach what lies behind it. Root is assigned only after all
  /// children exist, and the panel then registers with WindowStack.
  /// </summary>
  public override void Build(VisualElement parent)
  {
   var r=new VisualElement{name="base-menu-root"};Theme.Fill(r);r.pickingMode=PickingMode.Ignore;r.style.display=DisplayStyle.None;
   _scrim=new VisualElement();Theme.Fill(_scrim);_scrim.style.backgroundColor=new StyleColor(Theme.Rgba(6,8,12,0.55f));_scrim.pickingMode=PickingMode.Position;
   r.Add(_scrim);
   _menu=new VisualElement{name="base-menu"};_menu.style.position=Position.Absolute;_menu.style.flexDirection=FlexDirection.Column;
   Theme.Padding(_menu,9f,9);Widgets.Window(_menu);r.Add(_menu);
   BuildHead();BuildInfoTab();BuildCookTab();
   Root=r;parent.Add(r);WindowStack.Register(this);
  }

  void BuildHead()
  {
   VisualElement head=Widgets.HeaderBar(_menu,"",out _titleLbl);head.style.marginBottom=8f;
   _tierLbl=Widgets.Text("",13,Theme.Accent,true);_tierLbl.style.marginRight=8f;head.Add(_tierLbl);
   var close=Widgets.Button("×",()=>CloseMenu());close.style.width=24f;close.style.height=24f;
   Theme.Padding(close,0f,0f);close.style.fontSize=17f;head.Add(close);
   // Tab index 1 is cooking. The callback flips `_cookTab` and lets ApplyTab swap the boxes and
   // re-layout.
   _tabs=new CategoryTabs(new[]{"정보","요리"},i=>{_cookTab=i==1;ApplyTab();});
   _tabs.Root.style.marginBottom=8f;_menu.Add(_tabs.Root);
  }

  void BuildInfoTab()
  {
   _infoBox=new VisualElement();_menu.Add(_infoBox);
   _specLbl=InfoLine(_infoBox);_traderLbl=InfoLine(_infoBox);
   var nameRow=new VisualElement();nameRow.style.flexDirection=FlexDirection.Row;nameRow.style.marginBottom=6f;_infoBox.Add(nameRow);
   // Names are capped at 16 characters by the field itself.
   _nameField=new TextField{maxLength=16};_nameField.style.flexGrow=1f;
   _nameField.style.marginTop=0;_nameField.style.marginBottom=0;_nameField.style.marginLeft=0;_nameField.style.marginRight=6f;
   // The inner text input is looked up only to restyle it. If it is not found, the field keeps its
   // default look.
   var nameInput=_nameField.Q(TextInputBaseField<string>.textInputUssName);
   if(nameInput!=null){Theme.Solid(nameInput,Theme.Rgba(20,23,31,0.95f),0);nameInput.style.color=new StyleColor(Theme.Text);nameInput.style.fontSize=13f;}
   _nameField.RegisterCallback<FocusInEvent>(_=>_nameFocused=true);
   _nameField.RegisterCallback<FocusOutEvent>(_=>_nameFocused=false);
   // Enter and keypad Enter both save, and the event is stopped so the key doesn't also reach
   // other handlers.
   _nameField.RegisterCallback<KeyDownEvent>(e=>{if(e.keyCode==KeyCode.Return||e.keyCode==KeyCode.KeypadEnter){SaveName();e.StopPropagation();}});
   nameRow.Add(_nameField);
   _renameBtn=Widgets.Button("이름",()=>SaveName());Theme.Padding(_renameBtn,8f,10);_renameBtn.style.flexGrow=1;nameRow.Add(_renameBtn);
   var actRow=new VisualElement();actRow.style.flexDirection=FlexDirection.Row;actRow.style.marginBottom=6f;_infoBox.Add(actRow);
   // The menu closes before trade opens. `_sim` survives CloseMenu, so the callback still gets the
   // Sim.
   _tradeBtn=Widgets.Button("무역",()=>{CloseMenu();if(_sim!=null)OnOpenTrade?.Invoke(_sim);});
   _tradeBtn.style.flexGrow=1;Theme.Padding(_tradeBtn,8f,10);actRow.Add(_tradeBtn);
   _mainBtn=Widgets.Button("",()=>OnSetMain());_mainBtn.style.flexGrow=1;_mainBtn.style.marginLeft=6f;Theme.Padding(_mainBtn,8f,10);actRow.Add(_mainBtn);
   _settlerLbl=InfoLine(_infoBox);_fallenLbl=InfoLine(_infoBox);_fallenLbl.style.color=new StyleColor(Theme.WarnText);
   _fallenRow=new VisualElement();
   _fallenRow.style.flexDirection=FlexDirection.Row;_fallenRow.style.flexWrap=Wrap.Wrap;_fallenRow.style.marginBottom=6f;_infoBox.Add(_fallenRow);
   _costRow=new VisualElement();_costRow.style.flexDirection=FlexDirection.Row;_costRow.style.justifyContent=Justify.Center;
   Theme.Margin(_costRow,9f,0,6f,0);_infoBox.Add(_costRow);
   _costLbl=Widgets.Text("",13,Theme.Text2,false);_costRow.Add(_costLbl);
   _upgradeBtn=Widgets.Button("",()=>OnUpgrade());_upgradeBtn.style.width=Length.Percent(100);
   Theme.Padding(_upgradeBtn,11f,11);Widgets.AccentEdge(_upgradeBtn);_upgradeBtn.style.color=new StyleColor(Theme.Accent);_infoBox.Add(_upgradeBtn);
   _maxLbl=Widgets.Text("최고 티어 달성",13,Theme.Gold,true);
   _maxLbl.style.unityTextAlign=TextAnchor.MiddleCenter;
   Theme.Padding(_maxLbl,11f,11);_maxLbl.style.display=DisplayStyle.None;_infoBox.Add(_maxLbl);
  }
  /// <summary>
  /// Wraps a label in a pill and stores the pill in the label's userData, so ShowLine can hide the
  /// whole pill given only the label.
  /// </summary>
  static Label InfoLine(VisualElement parent)
  {
   var pill=Widgets.Pill();Theme.Padding(pill,8f,11);pill.style.marginBottom=7f;
   var l=Widgets.Text("",12,Theme.Text2);
   l.style.whiteSpace=WhiteSpace.Normal;
   pill.Add(l);parent.Add(pill);l.userData=pill;return l;
  }
  /// <summary>
  /// Does nothing for labels not made by InfoLine, since they carry no pill in userData.
  /// </summary>
  static void ShowLine(Label l,bool on)
  {
   var p=l.userData as VisualElement;
   if(p!=null)p.style.display=on?DisplayStyle.Flex:DisplayStyle.None;
  }

  /// <summary>
  /// The recipe list is read once at build time. Each tile is 50% wide, so the grid lays out two
  /// tiles per row.
  /// </summary>
  void BuildCookTab()
  {
   _cookBox=new VisualElement();_cookBox.style.display=DisplayStyle.None;_menu.Add(_cookBox);
   _prog=new VisualElement();
   _prog.style.alignSelf=Align.Center;_prog.style.width=320f;_prog.style.maxWidth=Length.Percent(100);
   Theme.Margin(_prog,2f,0,9f,0);_prog.style.display=DisplayStyle.None;_cookBox.Add(_prog);
   _progLbl=Widgets.Text("",12,Theme.Text2,false);
   _progLbl.style.unityTextAlign=TextAnchor.MiddleCenter;_progLbl.style.marginBottom=4f;_prog.Add(_progLbl);
   _progFill=Widgets.Track(_prog,Theme.Accent);
   _collect=Widgets.Pill(Theme.RowBg);
   _collect.style.alignSelf=Align.Center;Theme.Padding(_collect,7f,16);_collect.style.marginBottom=9f;
   _collect.style.display=DisplayStyle.None;Widgets.AccentEdge(_collect);Widgets.AttachHover(_collect);
   // Only the primary button collects, and the event stops here so it doesn't reach the scrim.
   _collect.RegisterCallback<PointerDownEvent>(e=>{if(e.button==0){OnCollect();e.StopPropagation();}});
   _cookBox.Add(_collect);_collectLbl=Widgets.Text("",13,Theme.Accent,true);_collectLbl.pickingMode=PickingMode.Ignore;
   _collect.Add(_collectLbl);
   _cookHint=Widgets.Text("레시피를 눌러 요리 예약 · Shift+클릭=수량",11,Theme.Muted,false);
   _cookHint.style.unityTextAlign=TextAnchor.MiddleCenter;_cookHint.style.marginBottom=6f;_cookBox.Add(_cookHint);
   _cookGrid=new VisualElement();_cookGrid.style.flexDirection=FlexDirection.Row;_cookGrid.style.flexWrap=Wrap.Wrap;
   _cookBox.Add(_cookGrid);
   _cookRecipes.AddRange(Recipes.RecipesFor(COOK_HOST));
   for(int i=0;i<_cookRecipes.Count;i++)BuildCookRow(_cookRecipes[i]);
  }

  /// <summary>
  /// Builds one tile: result icon on the left, ingredient spans on the right, and the rounded cook
  /// time in the corner. The same seconds value is reused in the tooltip.
  /// </summary>
  void BuildCookRow(Recipe rc)
  {
   var r=new CookRow{Rc=rc};
   r.Wrap=new VisualElement();r.Wrap.style.width=Length.Percent(50);
   r.Wrap.style.paddingRight=2.5f;r.Wrap.style.paddingLeft=2.5f;r.Wrap.style.marginBottom=5f;
   r.Pill=Widgets.Pill();r.Pill.style.minHeight=38f;Theme.Padding(r.Pill,5f,14);r.Pill.style.overflow=Overflow.Hidden;
   Widgets.AttachHover(r.Pill,Theme.RowBgHover);
   r.Wrap.Add(r.Pill);
   r.Ic=Widgets.Text(ItemMeta.Of(rc.Result.Item).I,23,Theme.Text);
   r.Ic.style.width=28f;r.Ic.style.unityTextAlign=TextAnchor.MiddleCenter;r.Ic.pickingMode=PickingMode.Ignore;
   r.Pill.Add(r.Ic);
   r.In=new VisualElement();r.In.style.flexDirection=FlexDirection.Row;r.In.style.alignItems=Align.Center;
   r.In.style.marginLeft=StyleKeyword.Auto;r.In.pickingMode=PickingMode.Ignore;
   r.Pill.Add(r.In);
   int secs=MathJs.RoundI(Recipes.RecipeTime(rc));
   r.Secs=Widgets.Text(NumStr.Of(secs)+"s",9,Theme.Text2);
   r.Secs.style.position=Position.Absolute;r.Secs.style.right=4f;r.Secs.style.bottom=2f;
   r.Secs.style.opacity=0.6f;r.Secs.pickingMode=PickingMode.Ignore;r.Pill.Add(r.Secs);
   for(int i=0;i<rc.Inputs.Count;i++)
   {
    // MatAt creates one span per recipe input. RefreshCook later indexes Mats by the same input
    // index, so the two must stay in step.
    MatSpan m=MatAt(r,i);
    m.Icon.text=ItemMeta.Of(rc.Inputs[i].Item).I;
    m.E.style.display=DisplayStyle.Flex;
   }
   r.Tip=rc.Name+" · "+NumStr.Of(secs)+"초 · Shift+클릭=수량";
   // `cap` is the row the click and tooltip closures refer to.
   var cap=r;
   r.Pill.RegisterCallback<PointerDownEvent>(e=>
   {
    if(e.button!=0)return;
    OnCookClick(cap,e.shiftKey);e.StopPropagation();
   });
   // The tooltip is attached only if the tooltip service already exists when the tile is built.
   if(Tip.I!=null)Tip.I.Attach(r.Pill,()=>cap.Tip);
   _cookGrid.Add(r.Wrap);_cookRows.Add(r);
  }

  /// <summary>
  /// Grows the row's span list until index i exists, appending each new span to the ingredient
  /// strip, and reuses spans already made.
  /// </summary>
  static MatSpan MatAt(CookRow r,int i)
  {
   while(r.Mats.Count<=i)
   {
    var m=new MatSpan();
    m.E=new VisualElement();m.E.style.flexDirection=FlexDirection.Row;m.E.style.alignItems=Align.Center;
    m.E.style.marginLeft=11f;m.E.pickingMode=PickingMode.Ignore;
    m.Icon=Widgets.Text("",15,Theme.Text);m.Icon.pickingMode=PickingMode.Ignore;m.E.Add(m.Icon);
    m.Num=Widgets.Text("",13,Theme.Text,true);m.Num.style.marginLeft=2f;m.Num.pickingMode=PickingMode.Ignore;m.E.Add(m.Num);
    r.In.Add(m.E);r.Mats.Add(m);
   }
   return r.Mats[i];
  }

  /// <summary>
  /// Ignores null input. The name is set without firing change events, and ApplyTab already
  /// refreshes because `_anchor` is set. Placement runs again after the root is shown.
  /// </summary>
  public void Open(Sim.Sim sim,Base b)
  {
   if(sim==null||b==null)return;
   _sim=sim;_anchor=b;
   _tabs.Select(_cookTab?1:0);
   _nameField.SetValueWithoutNotify(b.Name);
   ApplyTab();Refresh();
   Root.style.display=DisplayStyle.Flex;PositionMenu();
  }
  /// <summary>
  /// The home base is the first entry of the base list; with no bases this does nothing.
  /// </summary>
  public void OpenHome(Sim.Sim sim)
  {
   if(sim==null||sim.Base.Bases.Count==0)return;
   Open(sim,sim.Base.Bases[0]);
  }
  /// <summary>
  /// Only `_anchor` is cleared; `_sim` is kept. The Root check covers a call made before Build.
  /// </summary>
  public void CloseMenu()
  {
   _anchor=null;
   if(Root!=null)Root.style.display=DisplayStyle.None;
  }

  void ApplyTab()
  {
   _infoBox.style.display=_cookTab?DisplayStyle.None:DisplayStyle.Flex;
   _cookBox.style.display=_cookTab?DisplayStyle.Flex:DisplayStyle.None;
   if(_anchor!=null){Refresh();PositionMenu();}
  }

  /// <summary>
  /// A null field value becomes an empty string, and the name is trimmed before it is passed on.
  /// The following Refresh copies the stored name back into the field when it isn't focused.
  /// </summary>
  void SaveName()
  {
   if(_sim==null||_anchor==null)return;
   if(_sim.GuestBlocked("거점 이름 변경"))return;
   string nm=_nameField.value==null?"":_nameField.value.Trim();
   _sim.Base.RenameBase(_anchor.Id,nm);
   OnChange?.Invoke();Refresh();
  }

  void OnSetMain()
  {
   if(_sim==null||_anchor==null)return;
   if(_sim.GuestBlocked("메인 거점 지정"))return;
   _sim.Base.SetMainBase(_anchor.Id);
   OnChange?.Invoke();CraftToast.Show("메인 거점: "+_anchor.Name,1.5f);Refresh();
  }

  /// <summary>
  /// Upgrading spends from the player's inventory. On success the toast shows the new tier,
  /// normalised by Tier1.
  /// </summary>
  void OnUpgrade()
  {
   if(_sim==null||_anchor==null)return;
   if(_sim.GuestBlocked("거점 업그레이드"))return;
   if(_sim.Base.Upgrade(_anchor,_sim.Player.Inventory))
   {
    OnChange?.Invoke();
    CraftToast.Show(_anchor.Name+" 거점 단계 "+Tier1(_anchor.Tier)+"!",1.5f);
   }
   else CraftToast.Show("재료 또는 특산품이 부족합니다",1.5f);
   Refresh();
  }

  /// <summary>
  /// On failure, the Sim's Notice is preferred over the generic message when Notice is non-empty.
  /// </summary>
  void OnRevive(int id)
  {
   if(_sim==null)return;
   if(_sim.GuestBlocked("일꾼 부활"))return;
   if(_sim.ReviveWorker(id))
   {
    OnChange?.Invoke();
    CraftToast.Show("일꾼을 부활시켰습니다 (−30G)",1.5f);
   }
   else CraftToast.Show(string.IsNullOrEmpty(_sim.Notice)?"부활시킬 수 없습니다":_sim.Notice,1.5f);
   Refresh();
  }

  /// <summary>
  /// A plain click queues one portion. A shift-click offers up to the number of full batches the
  /// held materials allow, taking the minimum over all inputs. Example: 10 fish at 3 per batch
  /// gives 3, and 5 salt at 2 per batch gives 2, so the max is 2. With no inputs, zero batches, or
  /// no dialog service, it falls back to queueing one.
  /// </summary>
  void OnCookClick(CookRow r,bool shift)
  {
   if(_sim==null||_anchor==null||r.Rc==null)return;
   if(!shift)
   {
    Queue(r.Rc,1);
    return;
   }
   int max=int.MaxValue;
   for(int i=0;i<r.Rc.Inputs.Count;i++)
   {
    // Max(1, Qty) keeps a zero quantity from dividing by zero.
    int have=MatHave(r.Rc.Inputs[i].Item)/Mathf.Max(1,r.Rc.Inputs[i].Qty);
    if(have<max)max=have;
   }
   if(max==int.MaxValue||max<=0)
   {
    Queue(r.Rc,1);
    return;
   }
   var md=ModalDialog.I;
   if(md==null)
   {
    Queue(r.Rc,1);
    return;
   }
   // The dialog opens with the max as both the limit and the default. A null result means the
   // player cancelled, and nothing is queued.
   md.Quantity(r.Rc.Name+" 요리 — 수량 선택",max,max,n=>
   {
    if(n.HasValue)Queue(r.Rc,n.Value);
   });
  }

  /// <summary>
  /// Callers have already checked `_sim` and `_anchor`. The craft host is resolved per base, and a
  /// non-positive return from QueueCraftAt is treated as missing materials.
  /// </summary>
  void Queue(Recipe rc,int qty)
  {
   var href=_sim.CraftHostRefOf(_anchor,COOK_HOST);
   if(_sim.QueueCraftAt(href,rc.Id,qty)<=0)
   {
    CraftToast.Show("재료가 부족합니다",1.5f);
    return;
   }
   OnChange?.Invoke();
   Refresh();
  }

  /// <summary>
  /// A failed collect is silent, with no toast and no refresh.
  /// </summary>
  void OnCollect()
  {
   if(_sim==null||_anchor==null)return;
   var href=_sim.CraftHostRefOf(_anchor,COOK_HOST);
   if(!_sim.CollectCraftAt(href))return;
   OnChange?.Invoke();
   Refresh();
  }

  /// <summary>
  /// Counts a material across player inventory and base storage. TryGetValue leaves the out value
  /// at 0 when a key is missing, so absent items count as zero.
  /// </summary>
  int MatHave(string k){int p;_sim.Player.Inventory.TryGetValue(k,out p);int v;_sim.Base.Storage.TryGetValue(k,out v);return p+v;}

  /// <summary>
  /// Title and tier are always updated, but only the visible tab's content is refreshed.
  /// </summary>
  void Refresh()
  {
   if(_sim==null||_anchor==null)return;
   var b=_anchor;
   int tier=Tier1(b.Tier);
   SetText(_titleLbl,b.Name??"");
   SetText(_tierLbl,"단계 "+NumStr.Of(tier));
   if(_cookTab)RefreshCook();
   else RefreshInfo(b,tier);
  }

  void RefreshInfo(Base b,int tier)
  {
   var bt=_sim.Base;
   var sp=bt.SpecialtyOf(b);
   _sb.Clear();
   _sb.Append(sp.Icon).Append(' ').Append(sp.Name).Append(" 보유 ").Append(MatHave(sp.Key)).Append(" · 자동생산");
   SetText(_specLbl,_sb.ToString());
   SetText(_traderLbl,TraderText());
   string mainLbl=b.Main?"메인 거점":"메인 지정";
   if(_mainBtn.text!=mainLbl)_mainBtn.text=mainLbl;
   // Skipped while the field is focused, so a periodic refresh doesn't replace what the player is
   // typing.
   if(!_nameFocused&&_nameField.value!=b.Name)_nameField.SetValueWithoutNotify(b.Name);
   _sb.Clear();
   _sb.Append("생존자 ").Append(_sim.SettlerCount).Append('/').Append(_sim.MaxWorkers).Append("명 — 거점을 가꾸면 생존자가 찾아옵니다");
   SetText(_settlerLbl,_sb.ToString());
   var fallen=_sim.FallenWorkers;
   bool anyF=fallen!=null&&fallen.Count>0;
   ShowLine(_fallenLbl,anyF);
   _fallenRow.style.display=anyF?DisplayStyle.Flex:DisplayStyle.None;
   if(anyF)
   {
    _sb.Clear();
    _sb.Append("전사한 일꾼 ").Append(fallen.Count).Append("명 — 골드로 부활");
    SetText(_fallenLbl,_sb.ToString());
    // Buttons are reused by index, and each button's userData is set to the worker Id it revives.
    // Pooled buttons beyond the fallen count are hidden, not removed.
    for(int i=0;i<fallen.Count;i++)
    {
     var b2=ReviveAt(i);
     _sb.Clear();
     _sb.Append("\u2026").Append(fallen[i].Name).Append(" 부활 — 30G");
     var lbl=_sb.ToString();
     if(b2.text!=lbl)b2.text=lbl;
     b2.userData=fallen[i].Id;
     b2.style.display=DisplayStyle.Flex;
    }
    for(int i=fallen.Count;i<_reviveBtns.Count;i++)_reviveBtns[i].style.display=DisplayStyle.None;
   }
   else for(int i=0;i<_reviveBtns.Count;i++)_reviveBtns[i].style.display=DisplayStyle.None;
   // A null cost means the top tier: the cost row and button are hidden and the max label is
   // shown.
   var cost=bt.GetUpgradeCost(b);
   if(cost==null)
   {
    _costRow.style.display=DisplayStyle.None;_upgradeBtn.style.display=DisplayStyle.None;
    _maxLbl.style.display=DisplayStyle.Flex;
   }
   else
   {
    _maxLbl.style.display=DisplayStyle.None;
    _costRow.style.display=DisplayStyle.Flex;_upgradeBtn.style.display=DisplayStyle.Flex;
    bool short_=false;
    _sb.Clear();
    var spc=bt.SpecialtyOf(b);
    // Builds one line of have/need pairs, resources first and then the specialty, separated by two
    // spaces. Any shortfall, such as 3/5, turns the whole line warning coloured.
    foreach(var res in cost.Res)
    {
     int have=MatHave(res.Key);
     if(have<res.Value)short_=true;
     if(_sb.Length>0)_sb.Append("  ");
     _sb.Append(ControlDefs.ResIcon(res.Key)).Append(have).Append('/').Append(res.Value);
    }
    {
     int have=MatHave(spc.Key);
     if(have<cost.Spec)short_=true;
     if(_sb.Length>0)_sb.Append("  ");
     _sb.Append(spc.Icon).Append(have).Append('/').Append(cost.Spec);
    }
    SetText(_costLbl,_sb.ToString());_costLbl.style.color=new StyleColor(short_?Theme.Warn:Theme.Text2);
    _sb.Clear();_sb.Append("업그레이드 (단계 ").Append(tier).Append("→").Append(tier+1).Append(')');
    string lbl=_sb.ToString();
    if(_upgradeBtn.text!=lbl)_upgradeBtn.text=lbl;
    // Whether the button is enabled comes from CanUpgrade, not from the shortfall computed above.
    bool can=bt.CanUpgrade(b,_sim.Player.Inventory);
    _upgradeBtn.SetEnabled(can);
    _upgradeBtn.style.borderLeftColor=new StyleColor(can?Theme.Accent:Theme.Muted2);
    _upgradeBtn.style.color=new StyleColor(can?Theme.Accent:Theme.Muted);
   }
  }

  /// <summary>
  /// Click handlers read userData at click time, so a reused button always revives the worker it
  /// currently shows.
  /// </summary>
  Button ReviveAt(int i)
  {
   while(_reviveBtns.Count<=i)
   {
    var b=Widgets.Button("",null);
    Theme.Padding(b,7f,10);b.style.fontSize=11f;b.style.marginRight=6f;b.style.marginBottom=6f;
    Widgets.AccentEdge(b,Theme.Warn);b.style.color=new StyleColor(Theme.WarnText);
    var cap=b;
    b.clicked+=()=>
    {
     object ud=cap.userData;
     if(ud is int)OnRevive((int)ud);
    };
    _fallenRow.Add(b);_reviveBtns.Add(b);
   }
   return _reviveBtns[i];
  }

  /// <summary>
  /// Skips assigning identical text, which the 0.5 s refresh would otherwise do on every tick.
  /// </summary>
  static void SetText(Label l,string t){if(l.text!=t)l.text=t;}
  /// <summary>
  /// A null or zero tier is shown as 1, and other tiers are shown as they are. The upgrade label
  /// then reads tier→tier+1, for example 1→2.
  /// </summary>
  static int Tier1(int? v){return v==null||v.Value==0?1:v.Value;}

  /// <summary>
  /// While a trader is present, this shows its phase. Otherwise it shows the time until
  /// TraderNextDay, clamped at zero, and anything under half a day reads as arriving soon. Example:
  /// 1.75 days left gives 1 day and 0.75×24 = 18 hours.
  /// </summary>
  string TraderText()
  {
   if(_sim.Trader!=null)
   {
    string ph=_sim.Trader.State==TraderState.Arriving?"이동 중":_sim.Trader.State==TraderState.Departing?"떠나는 중":"메인 거점";
    return "상인 방문 중 ("+ph+")";
   }
   float d=_sim.TraderNextDay-_sim.Time.DayFloat;
   if(d<0f)d=0f;
   if(d<0.5f)return "상인 곧 도착";
   int days=Mathf.FloorToInt(d);
   int hrs=MathJs.RoundI((d-days)*24f);
   _sb.Clear();
   _sb.Append("상인 다음 방문 ");
   if(days>0)
   {
    _sb.Append("약 ").Append(days).Append('일');
    if(hrs>0)_sb.Append(' ').Append(hrs).Append("시간");
    _sb.Append(" 후");
   }
   else _sb.Append(hrs).Append("시간 후");
   return _sb.ToString();
  }

  /// <summary>
  /// Progress covers only the first job: (1 − T/Ttot)×100, clamped to 0..100, so T=3 and Ttot=10
  /// gives 70%. The 0.01 floor avoids dividing by a zero total, and any further jobs are shown as a
  /// waiting count. The hint appears only when nothing is cooking and nothing waits to be
  /// collected.
  /// </summary>
  void RefreshCook()
  {
   var b=_anchor;
   var jobs=b.Jobs;
   var output=b.Output;
   int nJobs=jobs?.Count??0;
   bool busy=nJobs>0;
   _prog.style.display=busy?DisplayStyle.Flex:DisplayStyle.None;
   if(busy)
   {
    var j=jobs[0];
    var rc=Crafting.JobRecipe(COOK_HOST,j.Recipe);
    int pr=Mathf.Clamp(MathJs.RoundI((1f-j.T/Mathf.Max(0.01f,j.Ttot))*100f),0,100);
    _sb.Clear();
    _sb.Append("요리 중 ").Append(rc!=null?ItemMeta.Of(rc.Result.Item).I:"").Append(' ').Append(pr).Append('%');
    if(nJobs>1)_sb.Append(" +").Append(nJobs-1).Append(" 대기");
    SetText(_progLbl,_sb.ToString());
    _progFill.style.width=Length.Percent(pr);
   }
   int totalOut=0;
   // Only positive output counts are summed into the collect badge.
   if(output!=null)foreach(var v in output)if(v.Value>0)totalOut+=v.Value;
   _collect.style.display=totalOut>0?DisplayStyle.Flex:DisplayStyle.None;
   if(totalOut>0)
   {
    _sb.Clear();
    _sb.Append("받기 (").Append(totalOut).Append(')');
    SetText(_collectLbl,_sb.ToString());
   }
   _cookHint.style.display=(totalOut==0&&nJobs==0)?DisplayStyle.Flex:DisplayStyle.None;
   for(int i=0;i<_cookRows.Count;i++)
   {
    var r=_cookRows[i];
    bool afford=true;
    for(int k=0;k<r.Rc.Inputs.Count;k++)
    {
     var inp=r.Rc.Inputs[k];
     int have=MatHave(inp.Item);
     if(have<inp.Qty)afford=false;
     var m=r.Mats[k];
     // The count text and its colour are cached separately, so each is rewritten only when it
     // actually changes.
     if(m.LastHave!=have||m.LastQty!=inp.Qty)
     {
      m.LastHave=have;m.LastQty=inp.Qty;
      _sb.Clear();_sb.Append(have).Append('/').Append(inp.Qty);
      m.Num.text=_sb.ToString();
     }
     int okState=have>=inp.Qty?1:0;
     if(okState!=m.OkState)
     {
      m.OkState=okState;
      m.Num.style.color=new StyleColor(okState==1?Theme.Text:Theme.Warn);
     }
    }
    if(afford!=r.Afford)
    {
     r.Afford=afford;
     // Unaffordable tiles are dimmed but still respond to clicks, and a queue attempt then reports
     // missing materials.
     r.Pill.style.opacity=afford?1f:0.42f;
    }
   }
  }

  /// <summary>
  /// Width depends on the tab and is capped by a fraction of the screen. Before layout, the
  /// resolved width is 1 px or less, so the nominal width is used instead.
  /// </summary>
  void PositionMenu()
  {
   float sw=ScreenW(),sh=ScreenH();
   _menu.style.width=_cookTab?Mathf.Min(624f,sw*0.96f):Mathf.Min(248f,sw*0.94f);
   _menu.style.maxHeight=sh*0.92f;
   float w=_menu.resolvedStyle.width;
   if(w<=1f)w=_cookTab?624f:248f;
   // With no projection callback or base, the window is centred horizontally and sits 20% above
   // the bottom.
   if(ScreenPosOf==null||_anchor==null)
   {
    _menu.style.left=(sw-w)*0.5f;
    _menu.style.top=StyleKeyword.Auto;
    _menu.style.bottom=Length.Percent(20);
    return;
   }
   Vector2 p=ScreenPosOf(_anchor.X,_anchor.Y);
   _menu.style.top=StyleKeyword.Auto;
   // The window's bottom sits 18 px above the base's projected point, but at least 40 px from the
   // screen bottom. Example: screen height 1000 and point y 700 give a gap of 318. If that would
   // leave under 8 px above the window, the gap shrinks to fit.
   float gap=Mathf.Max(40f,sh-p.y+18f);
   float mh=_menu.resolvedStyle.height;
   if(mh>1f&&sh-gap-mh<8f)gap=sh-mh-8f;
   _menu.style.bottom=gap;
   float half=w*0.5f;
   float lo=half+6f,hi=sw-half-6f;
   // The centre is clamped so the window keeps a 6 px margin on each side. On a screen narrower
   // than the window plus 12 px, it is simply centred.
   float cx=lo>hi?sw*0.5f:Mathf.Max(lo,Mathf.Min(hi,p.x));
   _menu.style.left=cx-half;
  }

  /// <summary>
  /// Uses the UI root's resolved size, and falls back to the raw screen size before layout has run.
  /// </summary>
  static float ScreenW()
  {
   float w=UIRoot.I!=null&&UIRoot.I.Screen!=null?UIRoot.I.Screen.resolvedStyle.width:0f;
   return w>1f?w:Screen.width;
  }
  static float ScreenH()
  {
   float h=UIRoot.I!=null&&UIRoot.I.Screen!=null?UIRoot.I.Screen.resolvedStyle.height:0f;
   return h>1f?h:Screen.height;
  }

  /// <summary>
  /// Runs only while open. `_cd` counts down by dt, and once it reaches zero it is reset to REFRESH
  /// and the menu refreshes and re-places itself.
  /// </summary>
  public override void Tick(Sim.Sim sim,float dt)
  {
   if(_anchor==null)return;
   _cd-=dt;
   if(_cd>0f)return;
   _cd=REFRESH;
   Refresh();PositionMenu();
  }
 }
}
