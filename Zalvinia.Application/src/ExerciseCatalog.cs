/*
 * Builds the whole list of typing lessons. Levels up to 3 get three named layouts and higher
 * levels a single "all" entry. For each level, layout, unit and exercise 1–24, a Sequence is
 * seeded from the lesson id, a level-specific generator draws practice text from it, and the text
 * is wrapped with targets, labels and coaching into a Lesson. All generators pull from that one
 * seeded Sequence, so the order of draws inside each generator fixes the output, and reordering
 * draws changes every lesson. Texts repeated within one level and layout are thrown away and
 * rebuilt from the continuing sequence.
 */
using Zalvinia.Domain;
using Zalvinia.Engine;

namespace Zalvinia.Application;

internal static class ExerciseCatalog
{
    /// <summary>
    /// Output order is level, then layout, then unit, then exercise. The same TrainingLevels data
    /// always produces the same list, because every random draw comes from a sequence seeded by the
    /// lesson id.
    /// </summary>
    internal static IReadOnlyList<Lesson> Create()
    {
        var results = new List<Lesson>();
        foreach (var level in TrainingLevels.All)
        {
            // Only the key-control levels depend on physical key positions, so only they get one
            // lesson set per named layout. From level 4 on, one set marked "all" serves every
            // layout.
            string[] layouts = level.Number <= 3 ? ["QWERTY","AZERTY","DVORAK"] : ["all"];
            foreach (string layout in layouts)
            {
                // The set is scoped to one level and layout, so identical texts in different units
                // of that scope are rejected. For example, level 1 units 5 and 8 both drill the
                // full ten positions of row 2, so their drills could otherwise collide.
                var signatures = new HashSet<string>(StringComparer.Ordinal);
                foreach (TrainingUnit unit in TrainingLevels.Units(level.Number))
                for (var ex = 1; ex <= 24; ex++)
                {
                    // Exercises come in blocks of four. Exercises 1–4 give format 0, 5–8 give 1,
                    // and so on up to 21–24, which give 5. The format indexes both Formats and
                    // Coaching, which each have six entries.
                    int format = (ex - 1) / 4;
                    // Exercise 24 is always the assessment. Exercises 21–23 also have format 5,
                    // but the switch sends them to the "Rehearsal" default.
                    string stage = ex == 24 ? "Assessment" : format switch { 0=>"Technique", 1=>"Precision", 2=>"Rhythm", 3=>"Transitions", 4=>"Review", _=>"Rehearsal" };
                    // The zero-padded id, for example "v2-l02-u03-e07-qwerty", is also the random
                    // seed. Changing its format changes the generated text.
                    var id = $"v2-l{level.Number:00}-u{unit.Number:00}-e{ex:00}-{layout.ToLowerInvariant()}";
                    var seed = new Sequence(id);
                    string text; int guard = 0;
                    // A retry does not reseed. It keeps drawing from the same Sequence, so each
                    // attempt can give a new text. After 51 rejected attempts the whole catalog
                    // build fails with an exception rather than producing a duplicate.
                    do { text = Build(level.Number, unit.Number, ex, layout, seed).Normalize(); if (++guard > 50) throw new InvalidOperationException($"Unable to construct distinct exercise {id}."); }
                    while (!signatures.Add(text));
                    // Key-control levels report the exact characters drilled. Later levels reuse
                    // the unit name as their "introduced" value.
                    string introduced = level.Number <= 3 ? IntroducedKeys(level.Number, unit.Number, layout) : unit.Name;
                    // Produces a sortable number, for example level 4, unit 3, exercise 7 gives
                    // 40307. The packing only stays unambiguous while unit and exercise numbers
                    // stay below 100.
                    int globalPosition = level.Number * 10000 + unit.Number * 100 + ex;
                    // The conditional binds after &&. Units 3, 4 and 9 of levels 7, 9, 10 and 12
                    // run at 80% of the level's speed target, for example 40 wpm becomes 32. Every
                    // other unit keeps the full target.
                    double targetSpeed = level.TargetWpm * (level.Number is 7 or 9 or 10 or 12 && (unit.Number is 3 or 4 or 9) ? 0.8 : 1.0);
                    // The duration counts five characters as one word. A 480-character text at 32
                    // wpm gives ceil(480 / 160) = 3 minutes, and the floor is 1. The focus label
                    // is the introduced keys for levels up to 3, and a fixed tag by level number
                    // after that.
                    results.Add(new Lesson(id, level.Name, $"{unit.Name} · {ex:00}",
                        Formats[format] + " · " + unit.Skill, text,
                        level.Number <= 3 ? introduced : level.Number is 6 or 10 ? "0–9 · data" : level.Number == 9 ? "{ } · code" : level.Number == 7 ? "! @ # · symbols" : "Aa · fluency",
                        Math.Max(1,(int)Math.Ceiling(text.Length/(targetSpeed*5d))), globalPosition, level.TargetAccuracy, Math.Round(targetSpeed), level.Number, Track(level.Number),
                        stage, unit.Number, ex, layout, Coaching[format], introduced));
                }
            }
        }
        // Returns a read-only wrapper, so callers cannot add or remove lessons.
        return results.AsReadOnly();
    }
    /// <summary>
    /// Every level up to 3 shares the "Key control" track. Any level above 11 falls to "Expert".
    /// </summary>
    private static string Track(int level) => level switch { <=3=>"Key control",4=>"Word fluency",5=>"Expression",6=>"Numbers",7=>"Symbols",8=>"Professional",9=>"Programming",10=>"Data entry",11=>"Endurance",_=>"Expert" };
    /// <summary>
    /// Works out which characters a key-control unit drills by reading the layout's rows, where
    /// each row is a '|'-separated list of key entries.
    /// </summary>
    internal static string IntroducedKeys(int level,int unit,string layout)
    {
        var rows = KeyboardCatalog.Rows(layout).Select(x=>x.Split('|')).ToArray();
        // This is the order in which key positions are introduced. Taking the first n entries
        // gives n positions, for example Take(row, 4) uses positions 4, 7, 3 and 8 in that order.
        int[] order={4,7,3,8,2,9,1,10,5,6};
        if (level==1)
        {
            // In level 1, units 1–5 add two row-2 positions each, so unit 3 uses the first six
            // positions of the order array. Units 6 and 7 instead take positions 1–5 and 6–10 in
            // plain left-to-right order. Unit 8 and later take the full row.
            return unit switch {
                <=5=>Take(2,unit*2),
                6=>string.Concat(rows[2].Skip(1).Take(5)),
                7=>string.Concat(rows[2].Skip(6).Take(5)),
                _=>Take(2,10)
            };
        }
        // Later levels always start from the full row 2. Level 3 also adds the full row 1. The
        // growing part is row 1 for level 2 and row 3 otherwise, adding two positions per unit up
        // to unit 5 and all ten after that.
        return Take(2,10)+(level==3?Take(1,10):"")+Take(level==2?1:3,unit<=5?unit*2:10);
        // Positions past the end of a row, and entries longer than one character, are skipped. A
        // short row therefore yields fewer keys instead of failing.
        string Take(int row,int take)=>string.Concat(order.Take(take).Where(i=>i<rows[row].Length && rows[row][i].Length==1).Select(i=>rows[row][i]));
    }
    /// <summary>
    /// Only key drills, Words, Essay and Expert receive the exercise number. For the other levels,
    /// the 24 exercises of a unit differ only through their id-based seeds and the duplicate check.
    /// </summary>
    private static string Build(int level,int unit,int exercise,string layout, Sequence r)=>level switch
    {
        <=3=>KeyDrill(IntroducedKeys(level,unit,layout),exercise,r,level),
        4=>Words(unit,exercise,r),
        5=>Expression(unit,r),
        6=>Numbers(unit,r),
        7=>Symbols(unit,r),
        8=>Professional(unit,r),
        9=>Code(unit,r),
        10=>Data(unit,r),
        11=>Essay(unit,r,4+exercise/8),
        _=>Expert(unit,exercise,r)
    };
    /// <summary>
    /// Turns the key string into a line of space-separated groups. Both the number of groups and
    /// their shape depend on level and format.
    /// </summary>
    internal static string KeyDrill(string keys,int exercise,Sequence r,int level=1)
    {
        // The string is split with TypingScorer.Elements rather than by char, and repeats and
        // whitespace are dropped. Each distinct key therefore gets an equal chance in every draw.
        var chars = TypingScorer.Elements(keys).Distinct().Where(c=>!string.IsNullOrWhiteSpace(c)).ToArray();
        // If no drillable key is left, the drill falls back to "f" and "j" so it is never empty.
        if(chars.Length==0) chars=["f","j"];
        int format=(exercise-1)/4;
        // The width only matters for formats 4 and 5, and both give 6. Formats 0–3 have fixed
        // patterns in the loop below.
        int width=format==0?2:format==1?3:format==2?4:format==3?5:6; var groups=new List<string>();
        // Level 1 makes 20 groups, level 2 makes 24 and level 3 makes 28. The patterns are ab,
        // aab, abab, then abcba with a random middle, then random runs. Keys a and b may be the
        // same key.
        for(int line=0;line<16+level*4;line++){var a=r.Pick(chars);var b=r.Pick(chars);groups.Add(format switch{0=>a+b,1=>a+a+b,2=>a+b+a+b,3=>$"{a}{b}{r.Pick(chars)}{b}{a}",_=>string.Concat(Enumerable.Range(0,width).Select(_=>r.Pick(chars)))});}
        return string.Join(' ',groups);
    }
    /// <summary>
    /// The unit number picks a word bank, so units must be 1 to 10. Words are drawn with
    /// replacement.
    /// </summary>
    private static string Words(int unit,int exercise,Sequence r)
    {
        var words=WordBanks[unit-1].Split(' ');
        // Later exercises are longer: exercise 1 gives 30 words and exercise 24 gives 76.
        return string.Join(' ',Enumerable.Range(0,28+exercise*2).Select(_=>r.Pick(words)));
    }
    /// <summary>
    /// Builds one short passage aimed at a punctuation habit chosen by the unit. Unit 9 and
    /// anything above fall to the mixed default.
    /// </summary>
    private static string Expression(int unit,Sequence r)
    {
        // All picks are drawn before the switch, so the draw order is the same for every unit. The
        // names a and b can be the same person.
        var a=r.Pick(Names);var b=r.Pick(Names);var topic=r.Pick(Subjects);var action=r.Pick(Actions);
        var day=r.Pick(["Monday","Tuesday","Wednesday","Thursday","Friday"]);
        return unit switch{
            1=>$"The first review begins on {day}. We will {action}. A clear plan helps everyone understand {topic}. {a} will share the findings after lunch.",
            2=>$"Dr. {a} Reed and Professor {b} Chen visited {topic}. Their report, A Practical Guide to Better Decisions, reaches the Northbridge Learning Centre on {day}.",
            3=>$"Before we {action}, gather the notes, check the dates, and open the latest draft. {a}, who coordinates {topic}, will review the evidence, the costs, and the next steps.",
            4=>$"Can we {action} before {day}? What would {b} need to finish the review? Check {topic} carefully! Which assumptions still need evidence, and who will verify them?",
            5=>$"{a}'s notes aren't missing; they're in the team's shared folder. Don't assume we've finished {topic}. We'll {action} once {b}'s review is ready.",
            6=>$"\"We should {action},\" said {a}. {b} replied, \"That gives us a useful starting point for {topic}.\" The chair added, \"Please bring the revised notes on {day}.\"",
            7=>$"{topic}: decisions, owners, and next steps. {a} will {action}; {b} will verify the outcome. Bring three things: the evidence, the estimate, and the revised timetable.",
            8=>$"The review of {topic} (led by {a}) resumes on {day}. We will {action} (including the unresolved items) before sharing the summary. The final note [draft] still needs approval.",
            _=>$"\"Is {topic} ready?\" asked {a}. It isn't finished yet; we'll {action} on {day}. {b}'s checklist includes three priorities: evidence, clarity, and ownership (in that order).",
        };
    }
    /// <summary>
    /// Produces 18 space-separated numeric tokens in a format chosen by the unit.
    /// </summary>
    private static string Numbers(int unit,Sequence r)
    {
        // Digits are formatted with the invariant culture, so the text never changes with the
        // machine's locale.
        string D(int n)=>string.Concat(Enumerable.Range(0,n).Select(_=>r.Next(10).ToString(System.Globalization.CultureInfo.InvariantCulture)));
        // The whole part ranges from 10 to 9009, with exactly two decimal places.
        string Money()=>$"{r.Next(9000)+10}.{r.Next(100):00}";
        // Dates cap the day at 28, so every month and day pair is a real date. Times are 00–23
        // hours and 00–59 minutes and seconds.
        return string.Join(' ',Enumerable.Range(0,18).Select(_=>unit switch{1=>D(3),2=>D(6),3=>Money(),4=>$"{2024+r.Next(8)}-{r.Next(12)+1:00}-{r.Next(28)+1:00}",5=>$"{r.Next(24):00}:{r.Next(60):00}:{r.Next(60):00}",6=>$"{D(3)}-{D(3)}-{D(4)}",7=>$"{r.Next(900)+1}.{r.Next(10)}:{r.Next(100)+1}",8=>$"-{Money()} {r.Next(100)}.{r.Next(10)}%",_=>$"{D(4)} {Money()} {r.Next(24):00}:{r.Next(60):00}"}));
    }
    /// <summary>
    /// Produces eight lines of symbol-heavy text. Doubled braces in the templates become literal
    /// braces in the output.
    /// </summary>
    private static string Symbols(int unit,Sequence r)
    {
        // N returns 1 to 900. Id picks one of eight fixed words.
        int N()=>r.Next(900)+1;string Id()=>r.Pick(["draft","sample","result","record","total","source","index","ready"]);
        // In unit 8, the nested braces give quantifiers such as "{3}". There, 1+r.Next(4) gives 1
        // to 4 and N()%6+1 gives 1 to 6.
        return string.Join('\n',Enumerable.Range(0,8).Select(_=>unit switch{1=>$"!{N()} @{N()} #{N()} ${N()} %{N()} ^{N()} &{N()} *{N()}",2=>$"[{N()}, {N()}] ({N()} + {N()}) [({N()})]",3=>$"{{{Id()}: {N()}, {Id()}: [{N()}, {N()}]}}",4=>$"({N()} + {N()}) * {N()} / {N()} - {N()} = {N()}",5=>$"{Id()} >= {N()} && {Id()} != {N()} || !{Id()}",6=>$"{Id()}.{N()}@example.test https://example.test/{Id()}?page={N()}&limit={N()}",7=>$"C:\\practice\\{Id()}\\{N()}.txt ../{Id()}/{N()}.json",8=>$"^[A-Z]{{{1+r.Next(4)}}}-[0-9]+$ ({Id()}|{Id()})? \\d{{{N()%6+1}}}",_=>$"[{{\"{Id()}\": [{N()}, {N()}], \"valid\": true}}] ({N()} <= {N()})"}));
    }
    /// <summary>
    /// Fills one of nine document templates. A line break is written as "\n", and two in a row make
    /// a paragraph gap.
    /// </summary>
    private static string Professional(int unit,Sequence r)
    {
        // Person and approver are drawn separately and can be the same name.
        var person=r.Pick(Names);var topic=r.Pick(Subjects);var action=r.Pick(Actions);var approver=r.Pick(Names);
        // The day runs from 1 to 28 and the amount from 1000 to 9999. Both are drawn even by
        // templates that never use them, which keeps the sequence position the same for every
        // unit.
        var date=$"{r.Next(28)+1} {r.Pick(["January","March","June","September","November"])}";var amount=$"{r.Next(9000)+1000}";
        return unit switch{
            1=>$"Subject: Next steps for {topic}\n\nHello {person},\n\nThank you for reviewing the latest draft. Please {action} by {date}. Include the source evidence and flag any assumptions that still need checking.\n\n{approver} will coordinate the follow-up. Let us know if the timing creates a difficulty so we can agree on a realistic alternative.\n\nKind regards,\nThe project team",
            2=>$"Meeting minutes: {topic}\nDate: {date}\nChair: {person}\n\nThe team reviewed progress against the previous milestone. Agreed action: {action}. Owner: {approver}. Due date: {date}.\n\nThe next meeting will check whether the evidence supports the proposed decision. Unresolved questions remain in the action log; no approval was assumed from silence.",
            3=>$"Project brief: {topic}\n\nObjective: deliver a useful, accessible outcome within the agreed scope. The working estimate is {amount} units. {person} is responsible for coordinating the review.\n\nThe first milestone is to {action}. Acceptance requires a documented result, a named reviewer, and a clear recovery plan. Changes to scope must include their effect on cost and timing.",
            4=>$"Dear {person},\n\nWe have received your question about {topic}. {approver} will {action} and send a written update by {date}. Please retain your reference number when replying.\n\nWe understand that a reliable answer matters more than an early guess. If additional information is required, we will explain precisely what is missing and how it affects the response.",
            5=>$"Research summary: {topic}\n\nThe review compared observations from {r.Next(40)+12} participants. Its purpose was to {action}, with {person} reviewing the source records.\n\nThe sample describes the observed group; it does not establish a universal result. Missing records, selection effects, and alternative explanations belong alongside the findings. The next study should test the strongest remaining uncertainty.",
            6=>$"Handover: {topic}\nShift lead: {person}\nIncoming lead: {approver}\n\nCurrent status: monitoring is active and the last check completed on {date}. Next action: {action}. Record the outcome before changing the operational state.\n\nIf the result differs from the documented baseline, pause the change and contact the responsible owner. Keep the previous configuration available until verification is complete.",
            7=>$"Procurement note: {topic}\nRequested by: {person}\nEstimated value: {amount}\n\nBefore placing the order, {approver} must {action}. Compare total cost, support terms, delivery dates, and the evidence for compatibility.\n\nAn attractive headline price does not settle the decision. Record the selected supplier, the acceptance criteria, and the reason for rejecting alternatives. Obtain the required approval before commitment.",
            8=>$"Policy draft: {topic}\n\nPurpose: make responsibilities and review steps understandable. {person} maintains the document; {approver} checks changes before release.\n\nStaff should {action} whenever the relevant condition changes. Exceptions need a reason, a responsible owner, and an expiry date. Review the policy on {date} using evidence from actual use rather than assumptions about compliance.",
            _=>$"Decision note: {topic}\nOwner: {person}\nReview date: {date}\n\nRecommendation: {action}. The estimated resource requirement is {amount} units. The main alternative is to defer the change while gathering additional evidence.\n\n{approver} will verify the assumptions and record the outcome. Revisit the decision if costs, constraints, or expected benefits change. Preserve the reasoning so a future reviewer can understand the tradeoff."
        };
    }
    /// <summary>
    /// Emits a snippet in a language chosen by the unit. It is only text to type and is never run
    /// or compiled.
    /// </summary>
    private static string Code(int unit,Sequence r)
    {
        var name=r.Pick(["Order","Reading","Task","Invoice","Sample","Entry","Product","Event","Record","Package","Ticket","Message"]);
        // Count runs from 10 to 99, rate from 2 to 9, and code from 1000 to 9999. The lowercase
        // name becomes identifiers and paths.
        var camel=name.ToLowerInvariant();var count=10+r.Next(90);var rate=2+r.Next(8);var code=$"{r.Next(9000)+1000}";
        return unit switch{
            1=>$"public static decimal Calculate{name}(decimal value, int count)\n{{\n    if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));\n    const decimal rate = {rate}.25m;\n    return Math.Round(value * count * rate, 2);\n}}",
            2=>$"export function select{name}s(items, limit = {count}) {{\n  return items\n    .filter(item => item.active && item.count >= {rate})\n    .sort((a, b) => a.name.localeCompare(b.name))\n    .slice(0, limit)\n    .map(item => ({{ id: item.id, label: `${{item.name}} (${{item.count}})` }}));\n}}",
            3=>$"def summarize_{camel}s(items, threshold={count}):\n    totals = {{}}\n    for item in items:\n        name = item['name'].strip().lower()\n        totals[name] = totals.get(name, 0) + item['count']\n    return {{name: total for name, total in totals.items() if total >= threshold}}",
            4=>$"SELECT category, COUNT(*) AS {camel}_count, SUM(amount) AS total\nFROM {camel}s\nWHERE active = 1 AND amount >= {count}\nGROUP BY category\nHAVING COUNT(*) > {rate}\nORDER BY total DESC;",
            5=>$"{{\n  \"type\": \"{camel}\",\n  \"id\": {code},\n  \"active\": true,\n  \"limits\": {{ \"minimum\": {rate}, \"maximum\": {count} }},\n  \"tags\": [\"reviewed\", \"ready\"],\n  \"notes\": null\n}}",
            6=>$"<section class=\"{camel}-panel\" aria-labelledby=\"{camel}-title\">\n  <h2 id=\"{camel}-title\">{name} overview</h2>\n  <label for=\"{camel}-count\">Quantity</label>\n  <input id=\"{camel}-count\" type=\"number\" min=\"{rate}\" max=\"{count}\" />\n  <button type=\"submit\">Save {camel}</button>\n</section>",
            7=>$".{camel}-panel {{\n  display: grid;\n  grid-template-columns: repeat(auto-fit, minmax({count+180}px, 1fr));\n  gap: {rate}px;\n  padding: 1.5rem;\n  border: 1px solid var(--line);\n}}\n.{camel}-panel:focus-within {{ outline: 2px solid #6757c7; }}",
            8=>$"mkdir -p ./practice/{camel}s\nprintf '%s\\n' 'review-{code}' > ./practice/{camel}s/status.txt\nfind ./practice/{camel}s -type f -name '*.txt' -print\nwc -l ./practice/{camel}s/status.txt\n# Example commands for typing; do not run them from the practice field.",
            9=>$"Reference: ^{name.ToUpperInvariant()}-[0-9]{{{rate}}}$\nNamed group: (?<category>[a-z]+)-(?<number>[0-9]+)\nOptional suffix: ^{camel}(?:-[a-z]+)?$\nEscaped dot: ^[a-z0-9._%+-]+@example\\.test$\nSample: {name.ToUpperInvariant()}-{code}",
            _=>$"type {name} = {{ id: number; name: string; active: boolean }};\nconst visible = (items: {name}[]): {name}[] =>\n  items.filter(item => item.active).slice(0, {count});\n\n## {name} review\n- [ ] Check the identifier.\n- [ ] Review at least {rate} examples.\n- [x] Preserve the original source."
        };
    }

    /// <summary>
    /// Produces eight lines of record-style data. Units 1–5 begin with a matching header line.
    /// </summary>
    private static string Data(int unit,Sequence r)
    {
        // The reference is a two-letter prefix plus a five-digit number from 10000 to 99999.
        string Ref()=>$"{r.Pick(["AX","BR","CT","DV","EK","FM"])}-{r.Next(90000)+10000}";
        // Unlike the money in Numbers, this whole part can be 0, giving values from 0.00 to
        // 8999.99.
        string Money()=>$"{r.Next(9000)}.{r.Next(100):00}";
        // The query is lazy. It makes no draws until string.Join enumerates it on the return line.
        IEnumerable<string> Rows()=>Enumerable.Range(0,8).Select(_=>unit switch{
            1=>$"{Ref()},{r.Pick(["Cable","Sensor","Bracket","Adapter","Relay"])},{r.Next(90)+1},{Money()}",
            2=>$"{2024+r.Next(4)}-{r.Next(12)+1:00}-{r.Next(28)+1:00},{Ref()},{Money()},{Money()},USD",
            3=>$"{Ref()}\t{r.Next(24):00}:{r.Next(60):00}\t{r.Next(24):00}:{r.Next(60):00}\t{r.Next(480)+1}",
            4=>$"{Ref()}|{r.Pick(["North","South","East","West"])}|{r.Next(900)+100}|{Money()}|READY",
            5=>$"{Ref(),-10} {r.Pick(["OPEN","HOLD","READY","CLOSED"]),-8} {r.Next(90000),6} {Money(),9}",
            6=>$"REF/{Ref()}/{r.Next(9000)+1000} ({r.Next(90)+10}) [{Ref()}]",
            7=>$"sample={Ref()}; temp={Money()}; mass={Money()}; pH={r.Next(14)}.{r.Next(100):00}",
            8=>$"=ROUND(({r.Next(900)+1}+{r.Next(900)+1})*{r.Next(90)+1}/100,2)",
            _=>$"{{\"id\":\"{Ref()}\",\"values\":[{Money()},{Money()}],\"ok\":true}}"
        });
        // Units 6 and later have no header. An empty string there means no header line, and no
        // leading line break, is written.
        var header=unit switch{1=>"sku,item,quantity,unit_price",2=>"date,reference,debit,credit,currency",3=>"reference\tstart\tend\tminutes",4=>"reference|zone|quantity|weight|status",5=>"REFERENCE  STATUS    COUNT     AMOUNT",_=>""};
        return (header.Length>0?header+"\n":"")+string.Join('\n',Rows());
    }

    /// <summary>
    /// Joins paragraphs with blank lines. Each paragraph is a fixed observation followed by one
    /// generated sentence.
    /// </summary>
    private static string Essay(int unit,Sequence r,int paragraphs)
    {
        var used=new HashSet<int>();var result=new List<string>();
        // The first paragraph is always observation unit−1, so units must be 1 to 10. A repeated
        // index steps forward, wrapping around, until an unused one is found. For example, unit 3
        // with a later draw of 2 moves on to 3. The probe only ends on an unused index, so the
        // paragraph count must not exceed the ten observations.
        for(int p=0;p<paragraphs;p++){int item=p==0?unit-1:r.Next(Observations.Length);while(!used.Add(item))item=(item+1)%Observations.Length;var extension=$"For {r.Pick(Subjects)}, {r.Pick(Names)} proposed a practical next step: {r.Pick(Actions)}. The review will compare {r.Next(24)+6} documented examples before accepting the conclusion.";result.Add(Observations[item]+" "+extension);}
        return string.Join("\n\n",result);
    }
    /// <summary>
    /// Expert units join earlier generators with blank lines between them. Some use fixed unit
    /// numbers and others draw the unit from the same sequence. Unit 9 and above mix an essay, code
    /// and data.
    /// </summary>
    private static string Expert(int unit,int exercise,Sequence r)=>unit switch{1=>Essay(7,r,4),2=>Essay(4,r,4),3=>Data(r.Next(8)+1,r)+"\n\n"+Data(9,r),4=>Code(r.Next(5)+1,r)+"\n\n"+Code(10,r),5=>Professional(r.Next(9)+1,r)+"\n\n"+Data(r.Next(8)+1,r),6=>Words(7,24,r)+"\n\n"+Expression(9,r)+"\n\n"+Words(9,24,r),7=>Code(5,r)+"\n\n"+Data(3,r)+"\n\n"+Symbols(9,r),8=>Essay(9,r,6),_=>Essay(r.Next(10)+1,r,3)+"\n\n"+Code(r.Next(10)+1,r)+"\n\n"+Data(r.Next(9)+1,r)};

    /// <summary>
    /// Indexed by the format from Create. The sixth entry covers exercises 21–24.
    /// </summary>
    private static readonly string[] Formats=["Find the movement","Build precision","Link the rhythm","Change direction","Recall and review","Skill assessment"];
    /// <summary>
    /// Shares its index with Formats, so both arrays must keep six entries in the same order.
    /// </summary>
    private static readonly string[] Coaching=["Move slowly enough to use the indicated finger. Return to your home position after each reach.","Prioritize clean input. If a mistake remains, correct it before moving on. Speed can follow later.","Use an even rhythm through the whole group; avoid rushing the first letters and pausing at the end.","Notice changes between hands and rows. Keep your wrists comfortable rather than stretching a stationary hand.","Recall the key positions without looking down. Pause between groups when you need to reset.","Complete the entire passage and meet both targets. Every final character must be correct for an assessment pass."];
    /// <summary>
    /// The constructor hashes each UTF-16 character of the seed with the 32-bit FNV-1a constants. A
    /// zero state is replaced because xorshift never leaves zero. Next applies xorshift (13, 17, 5)
    /// and reduces the result modulo max, so max must be positive. Equal seeds always replay the
    /// same values.
    /// </summary>
    internal sealed class Sequence{private uint state=2166136261; public Sequence(string seed){foreach(var c in seed){state^=c;state*=16777619;}if(state==0)state=1;} public int Next(int max){state^=state<<13;state^=state>>17;state^=state<<5;return (int)(state%(uint)max);} public T Pick<T>(IReadOnlyList<T> items)=>items[Next(items.Count)];}

    /// <summary>
    /// There are ten banks, chosen by unit number minus one. The last bank mixes words from the
    /// others.
    /// </summary>
    private static readonly string[] WordBanks=["the and you this that with from have good make time small light clear place home begin near next open move come here just both each first last","build carry gather measure observe listen explain arrange connect choose improve protect design create prepare compare record discover explore adapt review confirm deliver inspect refine learn teach","parent teacher friend child student artist doctor engineer neighbor visitor author reader leader partner cousin colleague library station village garden market office museum school kitchen workshop harbor","river meadow forest willow cedar granite cloud rainfall sunlight shadow valley ocean tide shoreline glacier thunder spring autumn feather blossom seed branch mountain horizon weather wildlife","question evidence method theory practice memory concept lesson revision experiment language analysis reasoning example pattern context result inference observation hypothesis exercise vocabulary explanation knowledge discovery curiosity","agenda budget schedule invoice proposal feedback milestone quality scope delivery resource approval meeting report summary client service contract estimate outcome process deadline colleague planning decision revision","understanding responsibility communication independent opportunity interpretation collaboration architecture observation interdisciplinary implementation accessibility configuration sustainability representation organizational characteristic transformation professional","strength stretch rhythm breadth thorough thought through threshold throughout although enough brought caught taught bought straight strange thread scratch strict switch swift thrive sphere shrink","quiz quartz quick quiver equal unique quiet acquire square quarter exquisite awkward oxygen zipper puzzle jazz fuzzy zigzag jacket juxtapose complex matrix vortex zephyr wax exhibit","precision rhythm knowledge thorough strength opportunity quiet architecture evidence responsibility feedback interpretation question schedule curiosity collaboration threshold unique professional configuration communication sustainable observation"];
    /// <summary>
    /// Names are shared by Expression, Professional and Essay.
    /// </summary>
    private static readonly string[] Names=["Mira","Elena","Jonah","Arun","Nadia","Theo","Leila","Owen","Priya","Sam","Iris","Noah"];
    private static readonly string[] Subjects=["the library renovation","the riverside workshop","the accessibility review","the coastal survey","the community archive","the delivery dashboard","the learning platform","the solar installation","the garden project","the inventory upgrade","the language study","the station redesign"];
    private static readonly string[] Actions=["compare the revised estimates","check the source records","summarize the open questions","prepare a clear handover","confirm the next milestone","document the test results","review the proposed changes","measure the remaining risk","gather feedback from participants","resolve the outstanding issue","verify the quality criteria","publish the agreed schedule"];
    /// <summary>
    /// Ten fixed paragraphs. Essay opens with observation unit−1 and fills the rest without
    /// repeats, so this count limits the paragraphs per essay.
    /// </summary>
    private static readonly string[] Observations=["A useful observation separates what happened from what the observer expected. The distinction can feel small when the first result supports a familiar explanation. It becomes essential when a later result challenges the same explanation.","Good design makes the next action understandable. A label should describe the consequence of a choice, while the surrounding layout should explain its relationship to the current task. Decorative detail earns its place when it helps a person recognize, navigate, or remember.","The team began by writing down the question before choosing a method. This prevented a convenient measurement from quietly replacing the original purpose. They recorded missing information with the same care as the findings that appeared in the final chart.","A reliable technical explanation moves from a concrete example to the general rule. Readers can test each step against the example, notice where an assumption enters, and decide whether the rule applies to their own situation. Precision reduces the burden on memory.","A retrospective is most useful when it changes a future decision. Listing successes and difficulties creates a record, but the record needs an owner, a proposed experiment, and a date for review. Otherwise the same lesson may be rediscovered at the next meeting.","Operational resilience depends on ordinary habits as much as exceptional responses. Clear handovers, tested recovery steps, and readable logs allow another person to understand the system under pressure. An undocumented shortcut can save a minute today and consume hours tomorrow.","Public communication should explain what is known, what remains uncertain, and when another update is expected. Confidence does not require pretending that every question has been settled. Readers can make better decisions when the limits of the evidence are visible.","A strong argument considers the most plausible alternative rather than a convenient weak one. It identifies the observation that would change its conclusion. This makes disagreement useful: the discussion can move toward evidence instead of becoming a contest of repetition.","Synthesis preserves differences while looking for connections. Two reports may use the same term for different measurements, or different terms for the same behavior. Comparing definitions before combining numbers can prevent a polished summary from concealing a fundamental mismatch.","Progress becomes easier to assess when the goal has a clear meaning. A faster result may be valuable, but only if the work still satisfies its quality criteria. Measuring speed and accuracy together encourages a balanced improvement that can survive more demanding tasks."];
}
