/*
 * Builds a WinForms page for creating, listing, sharing and launching Treasure Shuffle seeds,
 * backed by a TreasureShuffle library that reads the install's data folder and the game's asset
 * file. The constructor fills the given PageColumn, then moves it into a scrolling panel and docks
 * a fixed footer with the play and online buttons beside it. Handlers send longer work through the
 * supplied run callback and push library results back through Refresh. Refresh rebuilds the
 * selection list and calls UpdateDetails, which reapplies Enable, so button availability follows
 * the current selection and install readiness.
 */
using System.Diagnostics; using System.Security.Cryptography; using Companion.Core;
namespace ZeldaCompanion;
sealed class RandomizerPage{
 readonly TreasureShuffle library=new(Install.Data,Path.Combine(Install.Game,"zelda3_assets.dat"));
 readonly TextBox seed;readonly ComboBox style=Theme.Combo(310);readonly ComboBox selection=Theme.Combo(620);readonly CheckBox hearts=Theme.Check("Shuffle chest heart pieces with treasure",false);readonly Label details=Theme.Text("",11,Theme.Muted);readonly Label feedback=Theme.Text("",10,Theme.Gold);
 /// <summary>
 /// enabled keeps the last value passed to Enable, so UpdateDetails can reapply that state whenever
 /// the selection changes.
 /// </summary>
 readonly ActionButton fresh=Theme.Button("New seed",false,120);readonly ActionButton generate=Theme.Button("Generate seed",true,190);readonly ActionButton play=Theme.Button("Play selected seed",true,205);readonly ActionButton online=Theme.Button("Use for online",false,175);readonly ActionButton import=Theme.Button("Import recipe…",false,170);readonly ActionButton export=Theme.Button("Export recipe…",false,170);readonly ActionButton spoiler=Theme.Button("Spoiler log",false,145);readonly ActionButton saves=Theme.Button("Seed saves",false,145);bool enabled=true;
 public RandomizerPage(PageColumn page,Func<Func<Task>,Task> run,Func<ShuffleRecipe,Task> launch,Action<ShuffleRecipe> useOnline,Action refreshOnline,Action<string,string,bool> status,Action<string> log){
  page.Add(Theme.Text("Another adventure",28,null,FontStyle.Bold),8);page.Add(Theme.Text("Treasure Shuffle · native seeds for solo or eight-player co-op.\nShuffle rupee chests and, optionally, chest heart pieces. The story route stays original.",11,Theme.Muted),20);
  // The starting seed is a random integer from 0 up to int.MaxValue minus one, shown as text;
  // users may replace it with any phrase of up to 80 characters.
  page.Add(Theme.Text("Create a seed",15,null,FontStyle.Bold),10);seed=new(){MaxLength=80,AccessibleName="Treasure Shuffle seed",Text=RandomNumberGenerator.GetInt32(int.MaxValue).ToString()};page.Add(Theme.Row(Theme.Field(seed,380),fresh),8);page.Add(Theme.Text("A number or phrase. Matching seed, options and game data give the same treasure.",10,Theme.Muted),14);
  style.Items.AddRange(["Balanced · keep large rewards together","Surprise · mix all eligible rewards"]);style.SelectedIndex=0;style.AccessibleName="Shuffle style";style.Width=430;page.Add(style,10);page.Add(hearts,6);page.Add(Theme.Text("Progression protection is always on. Bombs, arrows, equipment, all keys,\nmaps, compasses and big chests stay fixed. Pots, shops and farmable rewards stay original.",10,Theme.Muted),12);page.Add(generate,8);page.Add(feedback,20);
  page.Add(new Panel{Height=1,BackColor=Theme.Line},18);page.Add(Theme.Text("Your seed library",15,null,FontStyle.Bold),10);page.Add(selection,10);page.Add(details,12);page.Add(Theme.Row(import,export,spoiler,saves),20);
  page.Add(Theme.Text("Play the same seed with friends",14,null,FontStyle.Bold),8);page.Add(Theme.Text("Export a small recipe and send it to friends. They choose Import recipe with their\nown USA game data, then select that seed on Online. Different seeds cannot join.\nEvery seed has its own solo and online saves. Existing adventures are kept separate.",11,Theme.Muted),18);
  page.Add(Theme.Text("Looking for the full ALttP Randomizer?",14,null,FontStyle.Bold),8);var about=Theme.Button("About ALttPR",false,180);page.Add(about,8);page.Add(Theme.Text("ALttPR shuffles major equipment and can change entrances, goals and logic.\nIts patched Japanese ROMs and seed codes are not compatible with this native port.\nTreasure Shuffle is a smaller Companion generator with an unchanged story route.\nGeneration checks are not a claim that a full randomized playthrough was completed.",10,Theme.Muted),0);
  // The cast requires the page to already sit inside a Panel, otherwise it throws. The parent's
  // own scrolling is switched off so only the inner panel scrolls while the bottom footer stays in
  // view.
  var parent=(Panel)page.Parent!;parent.AutoScroll=false;parent.Controls.Remove(page);var scroll=new Panel{Dock=DockStyle.Fill,AutoScroll=true,BackColor=Theme.Canvas};scroll.Controls.Add(page);var footer=Theme.Row(play,online);footer.Dock=DockStyle.Bottom;footer.AutoSize=false;footer.Height=56;footer.Padding=new(0,8,0,4);footer.WrapContents=false;parent.Controls.Add(scroll);parent.Controls.Add(footer);
  // The seed text is read on the UI thread before Task.Run, so the background generation never
  // touches the control. Style index 0 maps to "Balanced" and any other index to "Surprise".
  // Refresh(result.Id) then selects the new seed in the list.
  fresh.Click+=delegate{seed.Text=RandomNumberGenerator.GetInt32(int.MaxValue).ToString();};selection.SelectedIndexChanged+=delegate{UpdateDetails();};generate.Click+=async delegate{await run(async delegate{var options=new ShuffleOptions(style.SelectedIndex==0?"Balanced":"Surprise",hearts.Checked);var text=seed.Text;var result=await Task.Run(()=>library.Generate(text,options));Refresh(result.Id);refreshOnline();feedback.Text="Seed ready. Play it below, or use it for an online room.";scroll.ScrollControlIntoView(details);status("Seed generated","Required progression and supply sources remain original. This seed has separate saves.",false);log($"Generated Treasure Shuffle v1 seed identity {result.Id}");});};
  // Selected() throws when nothing is chosen, and that exception is raised inside the delegate
  // handed to run.
  play.Click+=async delegate{await run(()=>launch(Selected()));};
  // This handler does not go through run, so it catches its own errors and reports them through
  // status. The seed is verified before it is handed to useOnline.
  online.Click+=delegate{try{var recipe=Selected();library.Verify(recipe.Id);useOnline(recipe);}catch(Exception error){status("Seed needs attention",error.Message,true);}};
  import.Click+=async delegate{await run(async delegate{using var pick=new OpenFileDialog{Title="Import a Companion Treasure Shuffle recipe",Filter="Companion seed recipe (*.z3seed.json)|*.z3seed.json"};if(pick.ShowDialog(page.FindForm())!=DialogResult.OK)return;var recipe=await Task.Run(()=>library.Import(pick.FileName));seed.Text=recipe.Seed;style.SelectedIndex=recipe.Options.Style=="Balanced"?0:1;hearts.Checked=recipe.Options.HeartPieces;Refresh(recipe.Id);refreshOnline();feedback.Text="Recipe imported and reproduced locally. Its saves start separately.";status("Seed imported","Choose Play selected seed or Use for online.",false);});};
  // The suggested file name embeds the seed identity. Nothing is written unless the dialog returns
  // OK.
  export.Click+=async delegate{await run(async delegate{var recipe=Selected();using var picker=new SaveFileDialog{Title="Export the recipe to share with friends",Filter="Companion seed recipe (*.z3seed.json)|*.z3seed.json",FileName=$"TreasureShuffle-{recipe.Id}.z3seed.json"};if(picker.ShowDialog(page.FindForm())==DialogResult.OK){library.Export(recipe.Id,picker.FileName);feedback.Text="Recipe exported. It contains no game assets or saves.";status("Recipe exported","Friends import it in Randomizer using their own original USA game data.",false);}});};
  // Both buttons open paths inside the selected seed's folder: the spoiler text file, or the
  // Game/saves subfolder.
  spoiler.Click+=delegate{OpenPath(Path.Combine(library.SeedFolder(Selected().Id),"spoiler.txt"));};saves.Click+=delegate{OpenPath(Path.Combine(library.SeedFolder(Selected().Id),"Game","saves"));};
  about.Click+=delegate{OpenPath("https://alttpr.com/en");};
  // UseShellExecute lets the shell open files, folders and web addresses with their default
  // handlers, and any failure is shown through status. The final Refresh() fills the seed list for
  // the first time.
  void OpenPath(string path){try{Process.Start(new ProcessStartInfo(path){UseShellExecute=true});}catch(Exception error){status("Could not open that information",error.Message,true);}} Refresh();
 }
 ShuffleRecipe Selected()=>(selection.SelectedItem as SeedItem)?.Recipe??throw new InvalidOperationException("Generate or import a seed first.");
 /// <summary>
 /// The selected id is captured before the list is cleared, so the same seed can be reselected.
 /// FirstOrDefault gives 0 when nothing matches. For list [A,B,C] and id B it picks index 1; for an
 /// unknown or null id it picks A.
 /// </summary>
 public void Refresh(string? id=null){id??=(selection.SelectedItem as SeedItem)?.Recipe.Id;selection.Items.Clear();selection.Items.AddRange(library.List().Select(r=>new SeedItem(r)).ToArray());if(selection.Items.Count>0)selection.SelectedIndex=Enumerable.Range(0,selection.Items.Count).FirstOrDefault(i=>((SeedItem)selection.Items[i]).Recipe.Id==id);UpdateDetails();}
 /// <summary>
 /// Enable runs at the end because play, online, export, spoiler and saves depend on whether an
 /// item is selected.
 /// </summary>
 void UpdateDetails(){if(selection.SelectedItem is not SeedItem item)details.Text="No seeds yet. Generate one above, or import a friend's Companion recipe.";else details.Text=$"{item.Recipe.Options.Style} · Heart pieces {(item.Recipe.Options.HeartPieces?"shuffled":"original")} · {item.Recipe.Id}\nOwn solo saves and online campaigns. Game data is checked again before launch.";Enable(enabled);}
 /// <summary>
 /// There are three tiers. Input controls follow only value. Generate and import also need
 /// Install.Ready. Seed-specific actions additionally need a selected SeedItem.
 /// </summary>
 public void Enable(bool value){enabled=value;seed.Enabled=style.Enabled=hearts.Enabled=fresh.Enabled=selection.Enabled=value;generate.Enabled=import.Enabled=value&&Install.Ready;play.Enabled=online.Enabled=export.Enabled=spoiler.Enabled=saves.Enabled=value&&Install.Ready&&selection.SelectedItem is SeedItem;}
 /// <summary>
 /// ToString sets the combo box text and shows the first eight characters of Id, so every Id must
 /// be at least eight characters long.
 /// </summary>
 internal sealed record SeedItem(ShuffleRecipe Recipe){public override string ToString()=>$"{Recipe.Seed} · {Recipe.Options.Style}{(Recipe.Options.HeartPieces?" + hearts":"")} · {Recipe.Id[..8]}";}
}
