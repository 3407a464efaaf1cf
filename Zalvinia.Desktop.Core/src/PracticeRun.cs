/*
 * Runs one timed typing practice against an expected text, scoring each newly typed element and
 * keeping per-key attempt and error counts. ApplyInput takes the full current input value, keeps
 * the prefix it shares with the accepted text, and scores only the elements after it. Tick and
 * Finish end the run at the time limit or once the text is complete. Draft snapshots the run, and
 * Resume rebuilds it after rejecting stale, inconsistent or over-time drafts.
 */
using Zalvinia.Application;
using Zalvinia.Domain;
using Zalvinia.Engine;

namespace Zalvinia.Desktop.Core;
public sealed record PracticeOptions(Guid ProfileId,string Mode,string LessonId,string Expected,string Layout="QWERTY",string Policy="correct",int Duration=0,int Difficulty=1);
public sealed record PracticeDraft(int Version,Guid Id,PracticeOptions Options,string Typed,int Attempts,int Errors,Dictionary<string,KeyPerformance> Keys,double Seconds,DateTimeOffset? StartedUtc,DateTimeOffset SavedUtc);
public sealed class PracticeRun
{
    private readonly TimeProvider time;
    private long? started;
    private double restoredSeconds;
    private double? finishedSeconds;
    public Guid Id{get;private set;}=Guid.NewGuid();
    public PracticeOptions Options{get;}
    public string Typed{get;private set;}="";
    public int Attempts{get;private set;}
    public int Errors{get;private set;}
    public bool Finished{get;private set;}
    public bool HasStarted=>started is not null;
    public DateTimeOffset? StartedUtc{get;private set;}
    public Dictionary<string,KeyPerformance> Keys{get;}=new(StringComparer.Ordinal);
    public PracticeRun(PracticeOptions options,TimeProvider? clock=null)
    {
        // A Duration of 0 means untimed, which other members cap at 7200 seconds.
        if(string.IsNullOrEmpty(options.Expected)||options.Expected.Length>20000||options.ProfileId==Guid.Empty||!Curriculum.Modes.Any(x=>x.Id==options.Mode)||options.Layout is not("QWERTY"or"AZERTY"or"DVORAK")||options.Policy is not("correct"or"strict")||options.Duration is not(0 or 15 or 30 or 60 or 120 or 300)||options.Difficulty is<1 or>12)throw new ArgumentException("Please check the practice settings.");
        // Input is normalized the same way in ApplyInput, so both sides compare in the same
        // Unicode form.
        Options=options with{Expected=options.Expected.Normalize()};
        time=clock??TimeProvider.System;
        target=TypingScorer.Elements(Options.Expected);
    }
    public void BeginComposition()=>Start();
    private void Start()
    {
        // Repeated calls are harmless, so the clock starts at the first composition or the first
        // new element and is never reset.
        if(started is not null||Finished)return;
        started=time.GetTimestamp();
        StartedUtc=time.GetUtcNow();
    }
    public string ApplyInput(string value)
    {
        // Ticking first means input that arrives after the time limit is discarded instead of
        // scored.
        if(Finished)return Typed; Tick(); if(Finished)return Typed;
        value=value.Replace("\r\n","\n").Replace('\r','\n').Normalize();
        var previous=TypingScorer.Elements(Typed);var now=TypingScorer.Elements(value);
        // Example: Typed "cat" and value "cab" give common 2, so only "b" is scored, against the
        // element at position 2.
        int common=0;while(common<previous.Length&&common<now.Length&&previous[common]==now[common])common++;
        // Under strict, any shortening is refused, so deletions never take effect.
        if(now.Length<previous.Length&&Options.Policy=="strict")return Typed;
        if(now.Length>common)Start();
        var next=previous.Take(common).ToList();
        foreach(var key in now.Skip(common))
        {
            // Elements beyond the end of the target are dropped without being scored.
            if(next.Count>=target.Length)break;
            var expected=target[next.Count];
            bool mistake=key!=expected;Attempts++;if(mistake)Errors++;
            var current=Keys.GetValueOrDefault(expected)??new KeyPerformance(0,0);
            Keys[expected]=new KeyPerformance(current.Attempts+1,current.Errors+(mistake?1:0));
            // Under correct, a wrong element is kept so NeedsCorrection asks for Backspace. Under
            // strict, it is dropped and the position does not advance.
            if(!mistake||Options.Policy=="correct")next.Add(key);
        }
        Typed=string.Concat(next);
        if(next.Count==target.Length)Finish();
        return Typed;
    }
    public int Position=>TypingScorer.Elements(Typed).Length;
    public int Length=>target.Length;
    public bool NeedsCorrection=>!Finished&&Options.Policy=="correct"&&Position>0&&TypingScorer.Elements(Typed)[^1]!=target[Position-1];
    public string NextCharacter=>Finished?""
        :NeedsCorrection?"Backspace"
        :target.ElementAtOrDefault(Position)??"";
    public KeyGuidance? Hint=>KeyGuidanceCatalog.Find(NextCharacter,Options.Layout,Options.Mode=="numpad");
    private readonly string[] target;
    /// <summary>
    /// A finished run reports its frozen time, and a resumed run adds the time it carried over.
    /// </summary>
    public double Seconds=>finishedSeconds??(started is null?0:restoredSeconds+time.GetElapsedTime(started.Value).TotalSeconds);
    public Score Score=>TypingScorer.Calculate(Options.Expected,Typed,Attempts,Errors,Math.Clamp(Seconds,.1,7200));
    public void Tick(){if(!Finished&&HasStarted&&Seconds>=(Options.Duration==0?7200:Options.Duration))Finish();}
    /// <summary>
    /// Example: with Duration 60 and a late Tick reading 61.3 seconds, 60 is recorded.
    /// </summary>
    public void Finish(){if(Finished)return;finishedSeconds=Math.Clamp(Seconds,.1,Options.Duration==0?7200:Options.Duration);Finished=true;}
    public SessionSubmission Submission(){if(!Finished||Attempts==0)throw new InvalidOperationException("Type at least one character before saving a completed practice.");return new(Id,Options.ProfileId,Options.Mode,Options.LessonId,Options.Expected,Typed,Attempts,Errors,finishedSeconds!.Value,"keyboard",Options.Layout,Options.Policy,new(Keys));}
    /// <summary>
    /// Keys is copied, so later input does not change the saved draft.
    /// </summary>
    public PracticeDraft Draft()=>new(1,Id,Options,Typed,Attempts,Errors,new(Keys),Math.Max(.1,Seconds),StartedUtc,time.GetUtcNow());
    public static PracticeRun Resume(PracticeDraft draft,Guid profileId,TimeProvider? clock=null)
    {
        var time=clock??TimeProvider.System;var now=time.GetUtcNow();
        // Per-key sums must equal the totals, and the draft must have been saved within the last
        // 24 hours and at most one minute in the future.
        if(draft.Version!=1||draft.Options.ProfileId!=profileId||draft.Id==Guid.Empty||now-draft.SavedUtc>TimeSpan.FromHours(24)||draft.SavedUtc>now.AddMinutes(1)||draft.StartedUtc is null||draft.StartedUtc>now.AddMinutes(1)||!double.IsFinite(draft.Seconds)||draft.Seconds is<.1 or>7200||draft.Typed.Length>20000||draft.Keys is null||draft.Keys.Count>4096||draft.Keys.Any(x=>x.Value is null||x.Value.Attempts<0||x.Value.Errors<0||x.Value.Errors>x.Value.Attempts)||draft.Keys.Sum(x=>(long)x.Value.Attempts)!=draft.Attempts||draft.Keys.Sum(x=>(long)x.Value.Errors)!=draft.Errors)throw new ArgumentException("This unfinished practice can no longer be resumed.");
        var run=new PracticeRun(draft.Options,time);
        // A timed run counts wall-clock time since StartedUtc, including time away. Example:
        // Duration 60, a saved Seconds of 20 and a start 50 seconds ago give 50, which leaves 10
        // seconds.
        var elapsed=draft.Options.Duration==0?draft.Seconds:Math.Max(draft.Seconds,(now-draft.StartedUtc.Value).TotalSeconds);
        if(elapsed>=(draft.Options.Duration==0?7200:draft.Options.Duration))throw new ArgumentException("This practice has reached its original time limit. Start a fresh practice.");
        // The result is discarded, and any exception thrown here rejects the draft.
        TypingScorer.Calculate(draft.Options.Expected,draft.Typed,draft.Attempts,draft.Errors,Math.Max(.1,elapsed));
        if(TypingScorer.Elements(draft.Typed).Length>=run.Length)throw new ArgumentException("A completed practice is not an unfinished draft.");
        // The timestamp restarts now, and restoredSeconds carries the earlier elapsed time into
        // Seconds.
        run.Id=draft.Id;run.Typed=draft.Typed;run.Attempts=draft.Attempts;run.Errors=draft.Errors;run.StartedUtc=draft.StartedUtc;run.started=time.GetTimestamp();run.restoredSeconds=elapsed;
        foreach(var item in draft.Keys)run.Keys.Add(item.Key,item.Value);
        return run;
    }
}
public interface IDraftProtector{byte[] Protect(byte[] value);byte[] Unprotect(byte[] value);}
