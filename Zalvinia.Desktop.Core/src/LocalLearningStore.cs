/*
 * Stores learner profiles, practice sessions, one preference and protected drafts in a local
 * SQLite file, and builds progress figures from the stored session JSON. Every public operation
 * goes through WithDatabase, which lets one call run at a time and opens a fresh connection for
 * each call. Initialize must run first: it creates the schema at user_version 1 and seeds a
 * default profile. Methods that take an owner reject any value but the fixed device owner, and
 * most profile-scoped methods call ReadProfile first so an unknown id fails before anything is
 * written.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Zalvinia.Application;
using Zalvinia.Domain;
using Zalvinia.Engine;

namespace Zalvinia.Desktop.Core;

public sealed class LocalLearningStore:ILearningStore,IAnalyticsStore,IDisposable{
 /// <summary>
 /// Web defaults write camelCase property names, which the json_extract paths in Filter
 /// ('$.layout', '$.inputKind') depend on.
 /// </summary>
 private static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
 private IDraftProtector protector;public const string Owner="device";
 /// <summary>
 /// The one-slot semaphore queues callers so only one connection touches the file at a time.
 /// </summary>
 private readonly SemaphoreSlim gate;private readonly Curriculum curriculum;
 public LocalLearningStore(string directory,IDraftProtector protector)
 {this.protector=protector;gate=new SemaphoreSlim(1,1);curriculum=new();DatabasePath=Path.Combine(Path.GetFullPath(directory),"learning.db");}
 public string DatabasePath{get;}
 /// <summary>
 /// The cancellation token cancels only the wait for the gate and the queued work item. The gate is
 /// released in finally, so a throwing action does not block later callers. With pooling off, the
 /// file is closed after each call, and the directory is re-created if it was removed.
 /// </summary>
 private async Task<T> WithDatabase<T>(Func<SqliteConnection,T> action,CancellationToken ct=default)
 {await gate.WaitAsync(ct).ConfigureAwait(false);
  try{return await Task.Run(()=>{Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
   SqliteConnectionStringBuilder b=new(){DataSource=DatabasePath,ForeignKeys=true,Pooling=false,DefaultTimeout=5};
   using SqliteConnection db=new(b.ToString());db.Open();return action(db);},ct).ConfigureAwait(false);}finally{gate.Release();}}
 /// <summary>
 /// Values are bound by name, so each tuple key must match a $ placeholder in the SQL.
 /// </summary>
 private static SqliteCommand Command(SqliteConnection db,string sql,params(string Key,object? Value)[] values)
 {SqliteCommand cmd=db.CreateCommand();cmd.CommandText=sql;foreach(var (Key,Value) in values)cmd.Parameters.AddWithValue(Key,Value);return cmd;}
 private static void RequireOwner(string owner){if(owner!=Owner)throw new UnauthorizedAccessException();}
 /// <summary>
 /// user_version 0 means a new file, and anything above 1 comes from a newer schema, which is
 /// refused rather than opened.
 /// </summary>
 public Task Initialize(CancellationToken ct=default)
 =>WithDatabase(db=>{using(SqliteCommand v=Command(db,"PRAGMA user_version"))
{int version=Convert.ToInt32(v.ExecuteScalar(),CultureInfo.InvariantCulture);if(version>1)throw new InvalidOperationException("This database was created by a newer ZALVINIA version. Update the application before opening it.");
 // The tables and the version stamp commit in one transaction, so a failure leaves version 0 and
 // the next run retries the whole schema.
 if(version==0){using SqliteTransaction tx=db.BeginTransaction();
  using var m=Command(db,@"CREATE TABLE Profiles(Id TEXT PRIMARY KEY, CreatedUtc TEXT NOT NULL, Json TEXT NOT NULL);
CREATE TABLE Sessions(Id TEXT PRIMARY KEY, ProfileId TEXT NOT NULL REFERENCES Profiles(Id) ON DELETE CASCADE, CompletedUtc TEXT NOT NULL, Json TEXT NOT NULL);
CREATE INDEX IX_Sessions_ProfileDate ON Sessions(ProfileId,CompletedUtc DESC,Id);
CREATE TABLE Preferences(Key TEXT PRIMARY KEY, Value TEXT NOT NULL);
CREATE TABLE Drafts(ProfileId TEXT PRIMARY KEY REFERENCES Profiles(Id) ON DELETE CASCADE, Payload BLOB NOT NULL);
PRAGMA user_version=1;");m.Transaction=tx;m.ExecuteNonQuery();tx.Commit();}
// Seeding a profile into an empty table lets Dashboard take profiles[0] without a guard; true is
// returned only because WithDatabase needs a result.
using var c=Command(db,"SELECT COUNT(*) FROM Profiles");if(Convert.ToInt64(c.ExecuteScalar(),CultureInfo.InvariantCulture)==0)UpsertProfile(db,new(){OwnerId=Owner,Name="Explorer"});return true;}},ct);
 /// <summary>
 /// Also serves as an existence check: a missing row throws UnauthorizedAccessException instead of
 /// returning null.
 /// </summary>
 private static LearnerProfile ReadProfile(SqliteConnection db,Guid id)
 {using SqliteCommand cmd=Command(db,"SELECT Json FROM Profiles WHERE Id=$id",("$id",id.ToString()));
  string raw=cmd.ExecuteScalar() as string ?? throw new UnauthorizedAccessException("The selected local profile is unavailable.");return JsonSerializer.Deserialize<LearnerProfile>(raw,Json)!;}
 /// <summary>
 /// Ordering by CreatedUtc, then Id, makes profiles[0] the oldest profile.
 /// </summary>
 private static List<LearnerProfile> ReadProfiles(SqliteConnection db)
 {using SqliteCommand cmd=Command(db,"SELECT Json FROM Profiles ORDER BY CreatedUtc,Id");using SqliteDataReader r=cmd.ExecuteReader();List<LearnerProfile> list=[];while(r.Read())list.Add(JsonSerializer.Deserialize<LearnerProfile>(r.GetString(0),Json)!);return list;}
 /// <summary>
 /// On conflict only Json is replaced, so the CreatedUtc column keeps its first value; round-trip
 /// "O" text in UTC sorts chronologically as plain strings.
 /// </summary>
 private static void UpsertProfile(SqliteConnection db,LearnerProfile profile)
 {using SqliteCommand cmd=Command(db,"INSERT INTO Profiles(Id,CreatedUtc,Json) VALUES($id,$created,$json) ON CONFLICT(Id) DO UPDATE SET Json=excluded.Json",
  ("$id",profile.Id.ToString()),("$created",profile.CreatedUtc.ToUniversalTime().ToString("O")),("$json",JsonSerializer.Serialize(profile,Json)));cmd.ExecuteNonQuery();}
 public Task SetActive(Guid id)=>WithDatabase(db=>{ReadProfile(db,id);using SqliteCommand c=Command(db,"INSERT INTO Preferences(Key,Value) VALUES('active',$id) ON CONFLICT(Key) DO UPDATE SET Value=excluded.Value",("$id",id.ToString()));return c.ExecuteNonQuery();});
 /// <summary>
 /// Selection order: an explicit profileId wins, then the remembered 'active' id if that profile
 /// still exists, then the oldest profile. An explicit id that matches no profile throws.
 /// </summary>
 public Task<DashboardData> Dashboard(string owner=Owner,Guid? profileId=null,CancellationToken ct=default)
 {RequireOwner(owner);return WithDatabase(db=>{List<LearnerProfile> profiles=ReadProfiles(db);using(SqliteCommand pref=Command(db,"SELECT Value FROM Preferences WHERE Key='active'")){Guid selectedId=profileId??(Guid.TryParse(pref.ExecuteScalar()?.ToString(),out Guid remembered)&&profiles.Any(x=>x.Id==remembered)?remembered:profiles[0].Id);LearnerProfile selected=profiles.FirstOrDefault(x=>x.Id==selectedId)??throw new UnauthorizedAccessException();
  // The dashboard uses unfiltered totals and at most the 200 newest sessions.
  Totals totals=Aggregate(db,selected.Id,new(0,"all","all"));SessionPage page=ReadPage(db,selected.Id,new(0,"all","all"),0,200);return new DashboardData(selected,page.Items,profiles,totals.Summary());}},ct);}
 public Task<LearnerProfile> SaveProfile(string owner,LearnerProfile profile,CancellationToken ct=default)
 {RequireOwner(owner);if(profile.Id==Guid.Empty||string.IsNullOrWhiteSpace(profile.Name)||profile.Name.Length>60||profile.DailyGoalMinutes is<1 or>120||profile.Layout is not ("QWERTY"or"AZERTY"or"DVORAK")||profile.Theme is not("light"or"dark"or"system"))throw new ArgumentException("Check your name, goal, layout and theme.");
  // The six-profile limit applies only to new ids, so editing an existing profile still works at
  // the limit. Owner, age group and creation time are set here and not taken from the caller.
  return WithDatabase(db=>{List<LearnerProfile> all=ReadProfiles(db);LearnerProfile? old=all.FirstOrDefault(x=>x.Id==profile.Id);if(old is null&&all.Count>=6)throw new ArgumentException("This device supports up to six local profiles.");profile.OwnerId=Owner;profile.AgeGroup="adult";profile.CreatedUtc=old?.CreatedUtc??DateTime.UtcNow;UpsertProfile(db,profile);return profile;},ct);}
 /// <summary>
 /// At least one profile must remain. Sessions and drafts go through ON DELETE CASCADE, which works
 /// because every connection turns on ForeignKeys.
 /// </summary>
 public Task DeleteProfile(string owner,Guid id,CancellationToken ct=default)
 {RequireOwner(owner);return WithDatabase(db=>{ReadProfile(db,id);if(ReadProfiles(db).Count<=1)throw new ArgumentException("Keep at least one local profile on this device.");using SqliteCommand cmd=Command(db,"DELETE FROM Profiles WHERE Id=$id",("$id",id.ToString()));return cmd.ExecuteNonQuery();},ct);}
 public Task<PracticeSession> SaveSession(string owner,SessionSubmission input,CancellationToken ct=default)
 {
// The score is recomputed from the expected and typed text, not taken from caller-supplied rates.
RequireOwner(owner);var score=TypingScorer.Calculate(input.Expected,input.Typed,input.Attempts,input.Errors,input.Seconds);
var lesson=curriculum.Find(input.LessonId);
// Per-key stats must add up exactly to the totals. The sums use long so a large count cannot
// overflow. In lesson mode the text must equal the lesson's text, and the layout must match unless
// the lesson allows "all".
if(input.Id==Guid.Empty||input.Attempts<1||input.Expected.Length>20000||input.Typed.Length>20000||!Curriculum.Modes.Any(x=>x.Id==input.Mode)||input.InputKind!="keyboard"||input.Layout is not("QWERTY"or"AZERTY"or"DVORAK")||input.CorrectionPolicy is not("correct"or"strict")||input.Keys is null||input.Keys.Count>4096||input.Keys.Any(x=>x.Value.Attempts<0||x.Value.Errors<0||x.Value.Errors>x.Value.Attempts)||input.Keys.Sum(x=>(long)x.Value.Attempts)!=input.Attempts||input.Keys.Sum(x=>(long)x.Value.Errors)!=input.Errors||(input.Mode=="lesson"&&(lesson is null||input.Expected!=lesson.Text||(lesson.Layout is not"all"&&lesson.Layout!=input.Layout))))throw new ArgumentException("The practice result is inconsistent with its settings.");
// Resubmitting the same session Id returns the stored session unchanged, which makes retries
// idempotent. The same Id under another profile is rejected.
return WithDatabase(db=>{ReadProfile(db,input.ProfileId);using SqliteCommand existing=Command(db,"SELECT Json FROM Sessions WHERE Id=$id",("$id",input.Id.ToString()));if(existing.ExecuteScalar() is string previous){PracticeSession p=JsonSerializer.Deserialize<PracticeSession>(previous,Json)!;if(p.ProfileId!=input.ProfileId)throw new UnauthorizedAccessException();return p;}
// Only lesson sessions carry a LessonId and can be marked Passed. KeyStatsJson uses default
// serializer options, the same ones Totals uses when reading it back.
PracticeSession s=new(){Id=input.Id,ProfileId=input.ProfileId,Mode=input.Mode,LessonId=input.Mode=="lesson"?lesson!.Id:"",Layout=input.Layout,CorrectionPolicy=input.CorrectionPolicy,Seconds=score.Seconds,Attempts=score.Attempts,Errors=score.Errors,CorrectFinal=score.CorrectFinal,UncorrectedErrors=score.UncorrectedErrors,GrossWpm=score.GrossWpm,NetWpm=score.NetWpm,Accuracy=score.Accuracy,Xp=LearningRules.Xp(score),Passed=input.Mode=="lesson"&&LearningRules.Pass(score,lesson),KeyStatsJson=JsonSerializer.Serialize(input.Keys),CurriculumVersion=Curriculum.Version};
using SqliteTransaction tx=db.BeginTransaction();using(SqliteCommand save=Command(db,"INSERT INTO Sessions(Id,ProfileId,CompletedUtc,Json) VALUES($id,$profile,$date,$json)",("$id",s.Id.ToString()),("$profile",s.ProfileId.ToString()),("$date",s.CompletedUtc.ToString("O")),("$json",JsonSerializer.Serialize(s,Json)))){save.Transaction=tx;save.ExecuteNonQuery();}
using(SqliteCommand del=Command(db,"DELETE FROM Drafts WHERE ProfileId=$profile",("$profile",input.ProfileId.ToString()))){del.Transaction=tx;del.ExecuteNonQuery();}
tx.Commit();return s;},ct);
 }
 /// <summary>
 /// Adds its parameters to the given command and returns the WHERE clause, so each command needs
 /// its own call. Days 0 means no date limit.
 /// </summary>
 private static string Filter(SqliteCommand cmd,Guid profile,HistoryFilter filter)
 {if(filter.Days is<0 or>3650||filter.InputKind is not("all"or"keyboard"or"touch")||filter.Layout is not("all"or"QWERTY"or"AZERTY"or"DVORAK"))throw new ArgumentException("Choose a valid report filter.");
  cmd.Parameters.AddWithValue("$profile",profile.ToString());string w="ProfileId=$profile";
  // The window starts at UTC midnight, Days-1 days back. For example, Days=7 on the 10th keeps
  // sessions from the 4th onward, seven calendar days including today. This is compared as "O"
  // strings.
  if(filter.Days>0){w+=" AND CompletedUtc >= $since";cmd.Parameters.AddWithValue("$since",DateTime.UtcNow.Date.AddDays(1-filter.Days).ToString("O"));}
  if(filter.InputKind!="all"){w+=" AND json_extract(Json,'$.inputKind')=$input";cmd.Parameters.AddWithValue("$input",filter.InputKind);}
  if(filter.Layout!="all"){w+=" AND json_extract(Json,'$.layout')=$layout";cmd.Parameters.AddWithValue("$layout",filter.Layout);}return w;}
 /// <summary>
 /// The total count uses the same filter as the page query. The offset is computed in long, so page
 /// 3 with size 10 skips 30 rows. The sort order matches IX_Sessions_ProfileDate.
 /// </summary>
 private static SessionPage ReadPage(SqliteConnection db,Guid profile,HistoryFilter filter,int page,int pageSize)
 {if(page<0||pageSize is<1 or>200)throw new ArgumentException("Choose a valid report page.");using SqliteCommand count=db.CreateCommand();count.CommandText="SELECT COUNT(*) FROM Sessions WHERE "+Filter(count,profile,filter);int total=Convert.ToInt32(count.ExecuteScalar(),CultureInfo.InvariantCulture);
  using SqliteCommand cmd=db.CreateCommand();cmd.CommandText="SELECT Json FROM Sessions WHERE "+Filter(cmd,profile,filter)+" ORDER BY CompletedUtc DESC,Id LIMIT $take OFFSET $skip";cmd.Parameters.AddWithValue("$take",pageSize);cmd.Parameters.AddWithValue("$skip",(long)page*pageSize);
  using SqliteDataReader r=cmd.ExecuteReader();List<PracticeSession> list=[];while(r.Read())list.Add(JsonSerializer.Deserialize<PracticeSession>(r.GetString(0),Json)!);return new(list,total,page,pageSize);}
 public Task<SessionPage> History(string owner,Guid profileId,HistoryFilter filter,int page=0,int pageSize=10,CancellationToken ct=default)
 {RequireOwner(owner);return WithDatabase(db=>{ReadProfile(db,profileId);return ReadPage(db,profileId,filter,page,pageSize);},ct);}
 public Task<ProgressOverview> Overview(string owner,Guid profileId,HistoryFilter filter,CancellationToken ct=default)
 {RequireOwner(owner);return WithDatabase(db=>{ReadProfile(db,profileId);return Aggregate(db,profileId,filter).Overview();},ct);}
 /// <summary>
 /// Loads every matching row and folds it in memory, because the figures come from fields inside
 /// the JSON.
 /// </summary>
 private static Totals Aggregate(SqliteConnection db,Guid profile,HistoryFilter filter)
 {using SqliteCommand cmd=db.CreateCommand();cmd.CommandText="SELECT Json FROM Sessions WHERE "+Filter(cmd,profile,filter);using SqliteDataReader r=cmd.ExecuteReader();Totals totals=new();while(r.Read())totals.Add(JsonSerializer.Deserialize<PracticeSession>(r.GetString(0),Json)!);return totals;}
 /// <summary>
 /// Accumulates counts, sums, maxima and per-day, per-key and per-finger buckets in one pass over
 /// the sessions.
 /// </summary>
 private sealed class Totals
 {readonly HashSet<string>completed=[];readonly HashSet<string>modes=[];readonly HashSet<DateTime>days=[];readonly Dictionary<DateTime,(double Speed,int Count)>weekly=[];readonly Dictionary<string,KeyPerformance>keys=[];readonly Dictionary<(string Hand,int Finger),(long Attempts,long Errors)>fingers=[];
 int count,xp,precise;long correct,attempts,errors;double seconds,speed,best,qualified,today;PracticeSession? latest;
 /// <summary>
 /// A "precise" session lasts at least 30 seconds at 98% accuracy or better. Today's seconds are
 /// matched by UTC date.
 /// </summary>
 public void Add(PracticeSession s){count++;xp+=s.Xp;correct+=s.CorrectFinal;attempts+=s.Attempts;errors+=s.Errors;seconds+=s.Seconds;speed+=s.NetWpm;best=Math.Max(best,s.NetWpm);if(s.Seconds>=30&&s.Accuracy>=98)precise++;if(s.Passed)completed.Add(s.LessonId);modes.Add(s.Mode);days.Add(s.CompletedUtc.Date);if(s.CompletedUtc.Date==DateTime.UtcNow.Date)today+=s.Seconds;
  // Only keyboard sessions feed the latest session, the best qualified speed (30 seconds or more)
  // and the weekly buckets. The week covers today and the six days before it.
  if(s.InputKind=="keyboard"){if(latest is null||s.CompletedUtc>latest.CompletedUtc)latest=s;if(s.Seconds>=30)qualified=Math.Max(qualified,s.NetWpm);if(s.CompletedUtc>=DateTime.UtcNow.Date.AddDays(-6)){(double Speed,int Count) x=weekly.GetValueOrDefault(s.CompletedUtc.Date);weekly[s.CompletedUtc.Date]=(x.Speed+s.NetWpm,x.Count+1);}}
  // Keys with no guidance entry for the layout are grouped under hand "Other", finger 4, so their
  // attempts still count. Numpad mode switches the guidance lookup.
  foreach(var (k,v) in JsonSerializer.Deserialize<Dictionary<string,KeyPerformance>>(s.KeyStatsJson)??[]){KeyPerformance x=keys.GetValueOrDefault(k)??new(0,0);keys[k]=new(x.Attempts+v.Attempts,x.Errors+v.Errors);KeyGuidance? g=KeyGuidanceCatalog.Find(k,s.Layout,s.Mode=="numpad");(string Hand,int Finger) f=g is null?("Other",4):(g.Hand,g.Finger);var old=fingers.GetValueOrDefault(f);fingers[f]=(old.Attempts+v.Attempts,old.Errors+v.Errors);}}
 /// <summary>
 /// Builds placeholder sessions that carry only the date and the average net speed for that day;
 /// sessions at 40 and 50 on the same day give 45.
 /// </summary>
 private PracticeSession[] Weekly()=>[.. weekly.OrderBy(x=>x.Key).Select(x=>new PracticeSession{CompletedUtc=x.Key,NetWpm=x.Value.Speed/x.Value.Count})];
 public LearnerSummary Summary()=>new(count,seconds,correct,xp,completed.ToArray(),modes.ToArray(),days.Order().ToArray(),qualified,precise,today,latest,Weekly());
 /// <summary>
 /// Accuracy is 100 when nothing was attempted; 200 attempts with 10 errors gives 95. Keys and
 /// fingers are sorted weakest first.
 /// </summary>
 public ProgressOverview Overview()=>new(count,count==0?0:speed/count,best,attempts==0?100:(attempts-errors)*100.0/attempts,seconds,correct,Weekly(),[.. keys.Select(x=>new KeyAnalysis(x.Key,x.Value.Attempts,x.Value.Errors)).OrderBy(x=>x.Accuracy)],[.. fingers.Select(x=>new FingerAnalysis(x.Key.Hand,x.Key.Finger,x.Value.Attempts,x.Value.Errors)).OrderBy(x=>x.Accuracy)]);}
 /// <summary>
 /// Each profile holds at most one draft, replaced on save. The JSON is protected as UTF-8 bytes
 /// before storage.
 /// </summary>
 public Task SaveDraft(PracticeDraft draft){return WithDatabase(db=>{ReadProfile(db,draft.Options.ProfileId);using SqliteCommand cmd=Command(db,"INSERT INTO Drafts(ProfileId,Payload) VALUES($id,$payload) ON CONFLICT(ProfileId) DO UPDATE SET Payload=excluded.Payload",
  ("$id",draft.Options.ProfileId.ToString()),("$payload",protector.Protect(JsonSerializer.SerializeToUtf8Bytes(draft,Json))));return cmd.ExecuteNonQuery();});}
 /// <summary>
 /// Returns null when the profile has no draft; stored bytes are unprotected before they are
 /// deserialized.
 /// </summary>
 public Task<PracticeDraft?> LoadDraft(Guid profile)=>WithDatabase(db=>{ReadProfile(db,profile);using SqliteCommand c=Command(db,"SELECT Payload FROM Drafts WHERE ProfileId=$id",("$id",profile.ToString()));return c.ExecuteScalar() is byte[] v?JsonSerializer.Deserialize<PracticeDraft>(protector.Unprotect(v),Json):null;});
 /// <summary>
 /// Deleting when no draft exists affects zero rows and is not an error.
 /// </summary>
 public Task DiscardDraft(Guid profile)=>WithDatabase(db=>{using SqliteCommand c=Command(db,"DELETE FROM Drafts WHERE ProfileId=$id",("$id",profile.ToString()));return c.ExecuteNonQuery();});
 /// <summary>
 /// Exports every profile and all sessions, oldest first, but not drafts or preferences.
 /// Indentation goes on a copy of the options, so the shared instance is left unchanged.
 /// </summary>
 public Task<string> ExportJson()=>WithDatabase(db=>{using SqliteCommand cmd=Command(db,"SELECT Json FROM Sessions ORDER BY CompletedUtc,Id");using SqliteDataReader r=cmd.ExecuteReader();List<PracticeSession> sessions=[];while(r.Read())sessions.Add(JsonSerializer.Deserialize<PracticeSession>(r.GetString(0),Json)!);return JsonSerializer.Serialize(new{App="ZALVINIA",DataScope="Windows device-local workspace",ExportedUtc=DateTime.UtcNow,FormatVersion="2.1",Profiles=ReadProfiles(db),Sessions=sessions},new JsonSerializerOptions(Json){WriteIndented=true});});
 /// <summary>
 /// Only the semaphore needs disposing, because each call closes its own connection.
 /// </summary>
 public void Dispose()=>gate.Dispose();
}
