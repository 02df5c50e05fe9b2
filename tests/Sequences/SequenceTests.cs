/*
 * Loads XML sequences with SequenceLoader and runs them against test blocks and a test owner. A
 * SequenceHost joins the Sequence to the owner and a StateMachine, and each Update handles pending
 * events, so states change and linked blocks run. The tests cover event-driven state changes and
 * loader errors raised as SequenceException prefixed with the file name. They also cover which
 * events a state may bind, a block firing its own event output, breakpoints and stepping in debug
 * mode, and profiler calls.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Ixtarex.Sequences;
using Xunit;

namespace Ixtarex.Tests.Sequences
{
    public class SequenceTests
    {
        /// <summary>
        /// Only Shut is marked Scriptable. Hidden is left unmarked so a test can check that binding
        /// to it is refused unless any event is allowed.
        /// </summary>
        [Scriptable]
        public class Door
        {
            [Scriptable]
            public event EventHandler Shut;
            public event EventHandler Hidden;
            public void DoShut() { Shut?.Invoke(this, EventArgs.Empty); }
        }

        /// <summary>
        /// Acts as the script owner and its own game object. It resolves a component only when both
        /// the instance name "door" and Door's full type name match, and returns null otherwise.
        /// </summary>
        [Scriptable]
        public class Owner : IScriptComponent
        {
            /// <summary>
            /// Collects every word the blocks say, in run order. The tests compare the whole list.
            /// </summary>
            public readonly List<string> Said = new List<string>();
            public readonly Door Door = new Door();
            /// <summary>
            /// Filled in by BellBlock.Init so a test can reach the block and ring it.
            /// </summary>
            public BellBlock Bell;

            [Scriptable]
            public event EventHandler Knocked;
            public void Knock() { Knocked?.Invoke(this, EventArgs.Empty); }

            public object GetGameObject() { return this; }
            public object GetGameObjectComponent(string instanceName, string type)
            {
                return instanceName == "door" && type == typeof(Door).FullName ? Door : null;
            }
        }

        /// <summary>
        /// Value block that hands out its integer Value on its "get" result. Doorbell links it into
        /// SayBlock's Times.
        /// </summary>
        [SequenceBlock("Test Number", "Value")]
        public class NumberBlock : ValueBlock
        {
            public NumberBlock() { AddResult("get", typeof(int)); }
            [BlockProperty]
            public int Value { get; set; }
            public override object Get(IScriptContext context) { return Value; }
            public override Type DataType { get { return typeof(int); } }
        }

        /// <summary>
        /// Says its Word as many times as its Times parameter gives, then reports success on out.
        /// Word falls back to "hm" when the file sets no value.
        /// </summary>
        [SequenceBlock("Test Say", "Action")]
        public class SayBlock : ActionBlock
        {
            readonly Connection outConnection, timesConnection;
            readonly SequenceProperty<string> word;

            public SayBlock()
            {
                AddInput("in");
                outConnection = AddOutput("out");
                timesConnection = AddParameter("Times", typeof(int), true);
                word = AddProperty<string>("Word", true);
                word.DefaultValue = "hm";
            }

            public override void Run(Connection input, IScriptContext context, RunResult result)
            {
                // A Times parameter that gives null counts as 1. In Doorbell, Times is linked to
                // the value 2, so "hello" is said twice.
                var times = (int?)timesConnection.GetValue(context) ?? 1;
                for (int i = 0; i < times; i++)
                    ((Owner)context.GetScriptOwner()).Said.Add(word.ImmediateValue);
                // Reporting success on out is what starts the next linked block, as hello.out
                // leads to bye.in in Doorbell.
                result.Set(outConnection, BehaviorTreeFlowResult.Success, true);
            }
        }

        /// <summary>
        /// Fires its Rang event output on its own, handing on the bell's name as its result.
        /// </summary>
        [SequenceBlock("Test Bell", "Action")]
        public class BellBlock : ActionBlock
        {
            readonly Connection rang, name;

            public BellBlock()
            {
                AddInput("in");
                rang = AddEventOutput("Rang");
                name = AddResult("Name", typeof(string));
            }

            /// <summary>
            /// Stores itself on the owner and hooks its EventTriggered to the context's handler,
            /// which is the path Ring uses to reach the sequence.
            /// </summary>
            public override void Init(IScriptContext context)
            {
                ((Owner)context.GetScriptOwner()).Bell = this;
                EventTriggered += context.scriptContext_EventTriggered;
            }
            /// <summary>
            /// Run does nothing, so the block only acts through Ring.
            /// </summary>
            public override void Run(Connection input, IScriptContext context, RunResult result) { }

            public void Ring(IScriptContext context, string bell)
            {
                // Fires Rang with the given context and the bell name as the value of the Name
                // result, which a linked Text parameter then reads.
                EventTriggered(this, new EventTriggeredEventArgs(rang, context, new Dictionary<Connection, object> { { name, bell } }));
            }

            public event EventTriggeredEventHandler EventTriggered;
        }

        /// <summary>
        /// Adds the value of its Text parameter to the owner's Said list.
        /// </summary>
        [SequenceBlock("Test Echo", "Action")]
        public class EchoBlock : ActionBlock
        {
            readonly Connection text;

            public EchoBlock()
            {
                AddInput("in");
                text = AddParameter("Text", typeof(string), false);
            }

            /// <summary>
            /// With Text linked to bell.Name, this reads the name carried by the ring that
            /// triggered the run.
            /// </summary>
            public override void Run(Connection input, IScriptContext context, RunResult result)
            {
                ((Owner)context.GetScriptOwner()).Said.Add((string)text.GetValue(context));
            }
        }

        /// <summary>
        /// Builds and starts a sequence in a fixed order. It creates a state machine that records
        /// every entered state, loads the sequence, creates the host, initialises the sequence with
        /// the host, gives the sequence to the host, starts the machine, and runs one Update.
        /// </summary>
        class Running
        {
            public readonly Owner Owner = new Owner();
            public readonly StateMachine StateMachine;
            public readonly SequenceHost Host;
            public readonly Sequence Sequence;
            public readonly List<string> Entered = new List<string>();

            public Running(string xml, bool debug = false, bool anyEvent = false, bool profile = false)
            {
                StateMachine = new StateMachine(Owner);
                StateMachine.EnterState += (sender, e) => Entered.Add(e.NewState);
                // The named flags go to the loader by position: debug, any event, then profile.
                // "test.seq" is the name used in error messages.
                Sequence = SequenceLoader.FromXml(XDocument.Parse(xml), null, true, debug, anyEvent, profile, "test.seq");
                Host = new SequenceHost(Owner, StateMachine);
                Sequence.Init(Host);
                Host.SetSequence(Sequence);
                StateMachine.Start();
                // This first Update is what enters the start state, so Entered begins with it.
                Host.Update(0.1f);
            }
        }

        /// <summary>
        /// Closed waits for the owner's Knocked event, runs hello and moves to Open. Open runs bye
        /// when entered and goes back to Closed when the door component's Shut fires. The door
        /// component is resolved through Owner.GetGameObjectComponent.
        /// </summary>
        const string Doorbell = @"<sequence start='Closed'>
  <block id='two' type='Test Number'><property name='Value' value='2'/></block>
  <block id='hello' type='Test Say'><property name='Word' value='hello'/></block>
  <block id='bye' type='Test Say'/>
  <link from='two.get' to='hello.Times'/>
  <link from='hello.out' to='bye.in'/>
  <state name='Closed'>
    <on event='Knocked' run='hello.in' goto='Open'/>
  </state>
  <state name='Open' enter='bye.in'>
    <on event='Shut' object='door' component='Ixtarex.Tests.Sequences.SequenceTests+Door' goto='Closed'/>
  </state>
</sequence>";

        [Fact]
        public void SequenceMovesBetweenStatesOnEventsAndRunsItsBlocks()
        {
            var run = new Running(Doorbell);
            Assert.Equal("Closed", run.StateMachine.State);
            Assert.Empty(run.Owner.Said);

            run.Owner.Knock();
            run.Host.Update(0.1f);
            Assert.Equal("Open", run.StateMachine.State);
            // Traced: Times = 2 gives two "hello"s, then hello.out runs bye once for "hm", and
            // entering Open runs bye again for a second "hm".
            Assert.Equal(new[] { "hello", "hello", "hm", "hm" }, run.Owner.Said);

            // Open has no Knocked handler, so this knock runs nothing even though the state
            // returns to Closed in the same Update. That is why Said stays at 4.
            run.Owner.Knock();
            run.Owner.Door.DoShut();
            run.Host.Update(0.1f);
            Assert.Equal("Closed", run.StateMachine.State);
            // Entered holds every entry, including the start state from the constructor's Update.
            Assert.Equal(new[] { "Closed", "Open", "Closed" }, run.Entered);
            Assert.Equal(4, run.Owner.Said.Count);
        }

        /// <summary>
        /// Each case breaks one loader rule: wrong root element, unknown block type, unknown
        /// property, unparsable value, duplicate id, link to a missing connector, link from an
        /// input to an output, two results into one parameter, a state entering through an output,
        /// goto to an undeclared state, start naming a missing state, and no start attribute.
        /// </summary>
        [Theory]
        [InlineData("<states/>")]
        [InlineData("<sequence start='A'><block id='x' type='No Such Block'/><state name='A'/></sequence>")]
        [InlineData("<sequence start='A'><block id='x' type='Test Say'><property name='Loud' value='1'/></block><state name='A'/></sequence>")]
        [InlineData("<sequence start='A'><block id='x' type='Test Number'><property name='Value' value='two'/></block><state name='A'/></sequence>")]
        [InlineData("<sequence start='A'><block id='x' type='Test Say'/><block id='x' type='Test Say'/><state name='A'/></sequence>")]
        [InlineData("<sequence start='A'><block id='x' type='Test Say'/><link from='x.out' to='x.nowhere'/><state name='A'/></sequence>")]
        [InlineData("<sequence start='A'><block id='x' type='Test Say'/><link from='x.in' to='x.out'/><state name='A'/></sequence>")]
        [InlineData("<sequence start='A'><block id='n' type='Test Number'/><block id='m' type='Test Number'/><block id='x' type='Test Say'/><link from='n.get' to='x.Times'/><link from='m.get' to='x.Times'/><state name='A'/></sequence>")]
        [InlineData("<sequence start='A'><block id='x' type='Test Say'/><state name='A' enter='x.out'/></sequence>")]
        [InlineData("<sequence start='A'><state name='A'><on event='Knocked' goto='B'/></state></sequence>")]
        [InlineData("<sequence start='B'><state name='A'/></sequence>")]
        [InlineData("<sequence><state name='A'/></sequence>")]
        public void BadFileFailsWithSequenceException(string xml)
        {
            var exception = Assert.Throws<SequenceException>(() => SequenceLoader.FromXml(XDocument.Parse(xml), null, true, false, false, false, "bad.seq"));
            // The message starts with the source name given to the loader followed by ": ".
            Assert.StartsWith("bad.seq: ", exception.Message);
        }

        [Fact]
        public void StateBindsOnlyScriptableEventsOfObjectsThatExist()
        {
            // Hidden is not Scriptable, so building fails. With anyEvent it binds. With 'window'
            // the owner resolves no object, so building fails even with anyEvent.
            const string hidden = "<sequence start='A'><state name='A'><on event='Hidden' object='door' component='Ixtarex.Tests.Sequences.SequenceTests+Door' goto='A'/></state></sequence>";
            Assert.Throws<SequenceException>(() => new Running(hidden));
            Assert.Equal("A", new Running(hidden, anyEvent: true).StateMachine.State);
            Assert.Throws<SequenceException>(() => new Running(hidden.Replace("'door'", "'window'"), anyEvent: true));
        }

        [Fact]
        public void EventOutputSetsItsResultsAndRunsOnInItsOwnContext()
        {
            // Rang is linked to echo.in and Name to echo.Text, so each accepted ring makes echo
            // say the bell's name.
            var run = new Running(@"<sequence start='A'>
  <block id='bell' type='Test Bell'/><block id='echo' type='Test Echo'/>
  <link from='bell.Rang' to='echo.in'/><link from='bell.Name' to='echo.Text'/>
  <state name='A'/></sequence>");
            var bell = run.Owner.Bell;

            // The bell's handler belongs to run.Host. It takes the ring carrying its own context
            // and the one with null, in firing order, and ignores the ring carrying another host's
            // context.
            bell.Ring(new Running(Doorbell).Host, "other");
            bell.Ring(run.Host, "front");
            bell.Ring(null, "any");
            run.Host.Update(0.1f);
            Assert.Equal(new[] { "front", "any" }, run.Owner.Said);
        }

        [Fact]
        public void DebugSequenceStopsAtBreakpointsAndSteps()
        {
            // Marks bye with a breakpoint and loads the sequence in debug mode so the breakpoint
            // is honoured.
            var run = new Running(Doorbell.Replace("<block id='bye' type='Test Say'/>", "<block id='bye' type='Test Say' breakpoint='true'/>"), debug: true);
            var stops = new List<string>();
            run.Sequence.DebugContext.BreakpointReached += (sender, e) => stops.Add(((Block)e.Instance).Id);

            run.Owner.Knock();
            run.Host.Update(0.1f);
            // Execution stops before bye runs, after hello's two words, and reports bye's Id.
            // Another plain Update adds nothing while stopped.
            Assert.Equal(new[] { "bye" }, stops);
            Assert.Equal(new[] { "hello", "hello" }, run.Owner.Said);
            run.Host.Update(0.1f);
            Assert.Equal(2, run.Owner.Said.Count);

            // While stopped, Step returns true and runs bye once for "hm". It then stops again at
            // bye when Open's enter action reaches it.
            Assert.True(run.Host.Step());
            run.Host.Update(0.1f);
            Assert.Equal(new[] { "hello", "hello", "hm" }, run.Owner.Said);
            Assert.Equal(new[] { "bye", "bye" }, stops);

            // Resume lets the second bye run, and once nothing is paused Step returns false.
            run.Host.Resume();
            run.Host.Update(0.1f);
            Assert.Equal(4, run.Owner.Said.Count);
            Assert.False(run.Host.Step());
        }

        [Fact]
        public void ProfiledBlockRunsPushTheirNativeNameMadeOnce()
        {
            var events = new List<string>();
            // Records each profiler call. Creating a name returns the fixed pointer 7, so every
            // push can be matched to that name.
            Profiler.CreateNativeStringCallback = name => { events.Add("create " + name); return new IntPtr(7); };
            Profiler.PushEventNativeStringCallback = pointer => events.Add("push " + pointer);
            Profiler.PopEventCallback = () => events.Add("pop");
            try
            {
                var run = new Running(Doorbell, profile: true);
                run.Owner.Knock();
                run.Host.Update(0.1f);
            }
            finally
            {
                // Clearing the callbacks in finally keeps other tests from calling into this list.
                Profiler.CreateNativeStringCallback = null;
                Profiler.PushEventNativeStringCallback = null;
                Profiler.PopEventCallback = null;
            }
            // SayBlock's native name is created once and reused for all three Say runs: hello once
            // and bye twice. Each run is wrapped in a push and a pop, and reading NumberBlock's
            // value adds no entry.
            Assert.Equal(new[] { "create SayBlock", "push 7", "pop", "push 7", "pop", "push 7", "pop" }, events);
        }
    }
}
