/*
 * Builds a tabbed owned window for one project's settings and reference material, where each tab
 * reads its data from host.Store when the window is constructed and writes back through Store
 * calls from button handlers. Button handlers report failure by throwing, and a shared wrapper
 * turns any exception into a warning box, so a failed check simply stops the save. Character and
 * voice tabs pick consent records that the consent tab creates, and refresh that list each time
 * their drop-down opens. After each save the handler reloads the affected list and shows a notice
 * through the host.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Text.Json;
using MiriLix.Core;
using Microsoft.Win32;
namespace MiriLix.Desktop.Views;
/// <summary>
/// All six tabs are built eagerly here, so each builder's Store queries run once at construction.
/// Lists not refreshed later, such as the image and audio pickers, show the assets that existed
/// then.
/// </summary>
internal sealed class LibraryWindow:Window{readonly MainWindow host;readonly Project project;public LibraryWindow(MainWindow host,Project project){this.host=host;this.project=project;Owner=host;Title=project.Title+" · 作品設定與參考資料";Width=880;Height=760;WindowStartupLocation=WindowStartupLocation.CenterOwner;var tabs=new TabControl{Margin=new Thickness(20)};Content=tabs;AddTab(tabs,"作品設定",Settings());AddTab(tabs,"角色",References("character"));AddTab(tabs,"場景",References("scene"));AddTab(tabs,"聲音參考",Voices());AddTab(tabs,"授權紀錄",Consents());AddTab(tabs,"LoRA 素材",Loras());}
static void AddTab(TabControl tabs,string title,UIElement content){tabs.Items.Add(new TabItem{Header=title,Content=new ScrollViewer{Content=content,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Margin=new Thickness(16)}});}
/// <summary>
/// Adds a caption and a text box to the panel and returns the box. A multi-line field accepts Enter
/// and is at least 70 high, and every field is capped at 10,000 characters.
/// </summary>
static TextBox Field(Panel panel,string title,string text="",bool multi=false){panel.Children.Add(new TextBlock{Text=title});var box=new TextBox{Text=text,AcceptsReturn=multi,TextWrapping=TextWrapping.Wrap,MinHeight=multi?70:0,MaxLength=10_000};panel.Children.Add(box);return box;}
/// <summary>
/// Because the catch covers the whole action, a failure partway leaves any earlier Store calls in
/// that action already done.
/// </summary>
static void Button(Panel panel,string title,Action action){var b=new Button{Content=title,HorizontalAlignment=System.Windows.HorizontalAlignment.Left};b.Click+=(_,_)=>{try{action();}catch(Exception ex){MessageBox.Show(ex.Message,"操作未完成",MessageBoxButton.OK,MessageBoxImage.Warning);}};panel.Children.Add(b);}
/// <summary>
/// If no aspect is selected, the save falls back to "9:16".
/// </summary>
UIElement Settings(){var p=new StackPanel();var settings=host.Store.GetProjectSettings(project.Id);var aspect=new ComboBox{ItemsSource=new[]{"9:16","16:9","1:1"},SelectedItem=settings.Aspect};p.Children.Add(new TextBlock{Text="畫面比例"});p.Children.Add(aspect);var style=Field(p,"視覺風格",settings.VisualStyle,true);var tone=Field(p,"敘事語調",settings.Tone,true);var constraints=Field(p,"創作限制與注意事項",settings.Constraints,true);Button(p,"保存作品設定",()=>{host.Store.SaveProjectSettings(project.Id,new(aspect.SelectedItem?.ToString()??"9:16",style.Text,tone.Text,constraints.Text,0));host.Notice("作品設定已保存。");});return p;}
/// <summary>
/// The selected local is shared by the closures below: null means the next save creates a new
/// entity, and a revision means the save adds a version to that revision's entity.
/// </summary>
UIElement References(string kind){var p=new StackPanel();var list=new ListBox{DisplayMemberPath="Name",Height=110};p.Children.Add(list);ReferenceRevision? selected=null;void Load(){list.ItemsSource=host.Store.ListReferences(project.Id,kind);}Load();var name=Field(p,"名稱");var description=Field(p,kind=="character"?"外觀、服裝與人物設定":"場景、道具與環境設定",multi:true);p.Children.Add(new TextBlock{Text="參考圖片（可多選，最多 20 份）"});var images=new ListBox{Height=100,SelectionMode=SelectionMode.Multiple,DisplayMemberPath="Path",ItemsSource=host.Store.ListAssets(project.Id).Where(a=>a.Kind=="image").ToArray()};p.Children.Add(images);p.Children.Add(new TextBlock{Text="真人授權（虛構人物／非真人場景可不選）"});var consents=new ComboBox{DisplayMemberPath="Subject",ItemsSource=host.Store.ListConsents(project.Id)};p.Children.Add(consents);consents.DropDownOpened+=(_,_)=>consents.ItemsSource=host.Store.ListConsents(project.Id);var status=new TextBlock{TextWrapping=TextWrapping.Wrap};p.Children.Add(status);
// A null selection returns early and leaves the fields as they are. Images and consent are matched
// by Id against the current items, so they still match after those lists are rebuilt, and a
// consent Id found in no item leaves the combo empty.
list.SelectionChanged+=(_,_)=>{selected=list.SelectedItem as ReferenceRevision;if(selected is null) return;name.Text=selected.Name;description.Text=selected.Description;images.SelectedItems.Clear();foreach(var asset in images.Items.Cast<Asset>().Where(a=>selected.AssetIds.Contains(a.Id))) images.SelectedItems.Add(asset);consents.SelectedItem=consents.Items.Cast<ConsentRecord>().FirstOrDefault(c=>c.Id==selected.ConsentId);status.Text=$"目前版本 {selected.Revision}；保存會新增版本。";};
// Clearing the list selection runs the handler above, which returns on null, so only this action
// resets the fields.
Button(p,"建立另一筆",()=>{selected=null;list.SelectedItem=null;name.Clear();description.Clear();images.SelectedItems.Clear();consents.SelectedItem=null;status.Text="正在建立新項目。";});
// Passes selected?.EntityId, so a save after "建立另一筆" starts a new entity. After the reload,
// selecting the saved revision by Id runs the selection handler, which points selected at it and
// refills the fields. If the reloaded list lacks that Id, First throws and the wrapper shows the
// error.
Button(p,"保存新版本",()=>{var saved=host.Store.SaveReference(project.Id,kind,name.Text,description.Text,images.SelectedItems.Cast<Asset>().Select(a=>a.Id).ToArray(),selected?.EntityId,(consents.SelectedItem as ConsentRecord)?.Id);Load();list.SelectedItem=list.Items.Cast<ReferenceRevision>().First(r=>r.Id==saved.Id);host.Notice("參考資料已保存新版本，舊版保留。");});
return p;}
/// <summary>
/// A voice needs both an audio asset and a consent record, and VerifyAsset runs before AddVoice, so
/// if it throws, nothing is stored. The voice is keyed as "asset-sha256:" plus the asset hash. Its
/// JSON keeps the property names as written, so notes "slow" give
/// {"referenceAssetId":…,"notes":"slow"}.
/// </summary>
UIElement Voices(){var p=new StackPanel();p.Children.Add(new TextBlock{Text="保存已匯入聲音的參考資料。這不代表聲音複製或 TTS 引擎已就緒。",TextWrapping=TextWrapping.Wrap});var list=new ListBox{DisplayMemberPath="Name",Height=140,ItemsSource=host.Store.ListVoices(project.Id)};p.Children.Add(list);var name=Field(p,"聲音名称");p.Children.Add(new TextBlock{Text="已匯入的參考音訊"});var audio=new ComboBox{DisplayMemberPath="Path",ItemsSource=host.Store.ListAssets(project.Id).Where(a=>a.Kind=="audio").ToArray()};p.Children.Add(audio);var notes=Field(p,"發音與聲音備註",multi:true);p.Children.Add(new TextBlock{Text="使用授權紀錄"});var consent=new ComboBox{DisplayMemberPath="Subject",ItemsSource=host.Store.ListConsents(project.Id)};p.Children.Add(consent);consent.DropDownOpened+=(_,_)=>consent.ItemsSource=host.Store.ListConsents(project.Id);Button(p,"保存聲音參考",()=>{var asset=audio.SelectedItem as Asset;if(asset is null)throw new InvalidOperationException("請先匯入並選擇參考音訊。");var selectedConsent=consent.SelectedItem as ConsentRecord;if(selectedConsent is null)throw new InvalidOperationException("請先建立並選擇聲音使用授權。");host.Store.VerifyAsset(asset);host.Store.AddVoice(project.Id,name.Text,"imported_audio",$"asset-sha256:{asset.Sha256}",JsonSerializer.Serialize(new{referenceAssetId=asset.Id,notes=notes.Text}),selectedConsent.Id);list.ItemsSource=host.Store.ListVoices(project.Id);host.Notice("聲音參考已保存。");});return p;}
/// <summary>
/// IsChecked != true rejects both unchecked and indeterminate. Cancelling the file dialog returns
/// without importing or showing a notice.
/// </summary>
UIElement Loras(){var p=new StackPanel();p.Children.Add(new TextBlock{Text="匯入並保存你有權使用的 LoRA 素材。目前沒有已驗證的相容方案，僅管理檔案，不會套用或訓練。",TextWrapping=TextWrapping.Wrap});var list=new ListBox{DisplayMemberPath="Name",Height=150,ItemsSource=host.Store.ListLoras(project.Id)};p.Children.Add(list);var name=Field(p,"名稱");var family=Field(p,"相容底模名稱（依素材來源填寫）");var license=Field(p,"授權名稱與來源",multi:true);var operation=new ComboBox{ItemsSource=new[]{"image","video"},SelectedIndex=0};p.Children.Add(new TextBlock{Text="用途：image 圖片／video 影片"});p.Children.Add(operation);var consent=new CheckBox{Content="我已確認有權使用此素材，並保存授權資訊。"};p.Children.Add(consent);Button(p,"選擇並匯入 safetensors",()=>{if(consent.IsChecked!=true)throw new InvalidOperationException("請先確認素材使用權利。");var dialog=new OpenFileDialog{Filter="LoRA safetensors|*.safetensors"};if(dialog.ShowDialog(this)!=true)return;host.Store.ImportLora(project.Id,dialog.FileName,name.Text,license.Text,true,family.Text,operation.SelectedItem?.ToString()??"image");list.ItemsSource=host.Store.ListLoras(project.Id);host.Notice("LoRA 檔案已保存，模型套用仍不可用。");});return p;}
UIElement Consents(){
// Unlike the other pickers, evidence lists assets of every kind.
var p=new StackPanel();var list=new ListBox{DisplayMemberPath="Subject",Height=120,ItemsSource=host.Store.ListConsents(project.Id)};p.Children.Add(list);var subject=Field(p,"授權人或權利人");var scope=Field(p,"明確授權用途與限制",multi:true);p.Children.Add(new TextBlock{Text="已匯入的授權證據"});var evidence=new ComboBox{DisplayMemberPath="Path",ItemsSource=host.Store.ListAssets(project.Id)};p.Children.Add(evidence);p.Children.Add(new TextBlock{Text="到期日（空白表示未指定）"});var expires=new DatePicker();p.Children.Add(expires);Button(p,"新增授權紀錄",()=>{var asset=evidence.SelectedItem as Asset;if(asset is null)throw new InvalidOperationException("請先匯入授權證據並選擇。");
// A chosen day is stored as its last tick (day plus one, minus one tick, i.e. 23:59:59.9999999),
// so the consent stays valid through that whole day. No date gives a null expiry.
host.Store.VerifyAsset(asset);host.Store.AddConsent(subject.Text,scope.Text,asset.Id,expires.SelectedDate is DateTime e?new DateTimeOffset(e.Date.AddDays(1).AddTicks(-1)):null);list.ItemsSource=host.Store.ListConsents(project.Id);host.Notice("授權紀錄已保存，可在角色／聲音頁選用。");});return p;}}
