using System.Globalization;
using Zalvinia.Domain;
namespace Zalvinia.Engine;
public static class TypingScorer {
    /// <summary>
    /// Normalizes the text and splits it into text elements, so a base letter plus combining marks
    /// counts as one character everywhere scoring compares or counts.
    /// </summary>
    public static string[] Elements(string value)=>StringInfo.GetTextElementEnumerator(value.Normalize()).AsEnumerable().ToArray();
    private static IEnumerable<string> AsEnumerable(this TextElementEnumerator iterator){while(iterator.MoveNext())yield return iterator.GetTextElement();}
    public static Score Calculate(string expected,string typed,int attempts,int errors,double seconds){
        if(!double.IsFinite(seconds)||seconds<0.1||seconds>7200)throw new ArgumentOutOfRangeException(nameof(seconds));
        var target=Elements(expected);var actual=Elements(typed);
        // Attempts can't be fewer than the typed elements, and errors must lie between zero and
        // attempts.
        if(attempts<actual.Length||errors<0||errors>attempts||attempts>100000)throw new ArgumentOutOfRangeException(nameof(attempts));
        // Compares position by position, so typed elements past the target's end always count as
        // remaining mistakes.
        int correct=actual.Where((c,i)=>i<target.Length&&c==target[i]).Count();int remaining=actual.Length-correct;
        if(errors<remaining)throw new ArgumentException("Errors cannot be fewer than remaining mistakes.");
        // For example, 60 seconds, 250 attempts and 240 typed with 4 remaining give raw 250/5/1 =
        // 50 and net 240/5 − 4 = 44.
        double minutes=seconds/60.0;double raw=attempts/5.0/minutes;double net=Math.Max(0,actual.Length/5.0/minutes-remaining/minutes);
        // An empty attempt scores 100 rather than dividing by zero.
        double accuracy=attempts==0?100:(attempts-errors)*100.0/attempts;
        return new(Math.Round(raw,2),Math.Round(net,2),Math.Round(accuracy,2),correct,remaining,attempts,errors,seconds);
        }
}
public static class LearningRules {
    public static bool Pass(Score score,Lesson lesson){
        if(score.Accuracy<lesson.RequiredAccuracy||score.NetWpm<lesson.RequiredWpm)return false;
        // Practice lessons need 95% of elements correct, rounded up: 41 elements gives ceil(38.95)
        // = 39. Assessments need every element and no uncorrected errors.
        int required=(int)Math.Ceiling(TypingScorer.Elements(lesson.Text).Length*(lesson.Kind=="Assessment"?1.0:.95));
        return score.CorrectFinal>=required&&(lesson.Kind!="Assessment"||score.UncorrectedErrors==0);
    }
    /// <summary>
    /// For example, 200 correct in 60 seconds gives 50 + 10 = 60 XP, kept within 1 to 500.
    /// </summary>
    public static int Xp(Score score)=>Math.Clamp((int)(score.CorrectFinal/4.0+score.Seconds/6.0),1,500);
    /// <summary>
    /// For example, 400 XP gives 1 + sqrt(4) = level 3. Negative totals stay at level 1.
    /// </summary>
    public static int Level(int totalXp)=>1+(int)Math.Sqrt(Math.Max(0,totalXp)/100.0);
    public static Recommendation Recommend(IReadOnlyCollection<PracticeSession> sessions,IReadOnlyList<Lesson> lessons,IReadOnlySet<string>? completedLessons=null){
        // With no sessions, lessons must hold at least one entry.
        if(sessions.Count==0)return new("Start with the home row",lessons[0].Difficulty==1?"Begin with the two index-finger home keys, then build your reach step by step.":"Build a comfortable foundation with your eight home-row keys.","lesson",lessons[0].Id);
        // Averages accuracy over the five most recent sessions.
        if(sessions.OrderByDescending(x=>x.CompletedUtc).Take(5).Average(x=>x.Accuracy)<92)return new("Give accuracy a little attention","Your recent accuracy is below 92%. Slow, deliberate practice can help.","accuracy",null);
        // A supplied completed set replaces the passed sessions entirely.
        var passed=completedLessons??sessions.Where(x=>x.Passed).Select(x=>x.LessonId).ToHashSet();
        var next=lessons.FirstOrDefault(x=>!passed.Contains(x.Id));
        return next==null?new("Find your comfortable speed","You have completed the learning path. Try a timed test to measure your progress.","test",null):new(next.Title,"This is the next lesson in your learning path.","lesson",next.Id);
    }
}
/// <summary>
/// Unknown features are denied whatever the plan.
/// </summary>
public static class Entitlements {public static bool Allows(string plan,string feature)=>feature switch{"practice" or "lessons" or "reports" or "games"=>true,"family"=>plan is "Family" or "School" or "Institution","organization"=>plan is "School" or "Institution",_=>false};}
