using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Ixtarex.Sequences
{
    /// <summary>
    /// Reads a sequence from its XML:
    /// <code>
    /// &lt;sequence start="Idle"&gt;
    ///   &lt;block id="play" type="Play Sound" breakpoint="true"&gt;
    ///     &lt;property name="Label" value="door"/&gt;
    ///   &lt;/block&gt;
    ///   &lt;link from="obj.get" to="play.GameObject"/&gt;
    ///   &lt;state name="Idle" enter="play.in"&gt;
    ///     &lt;on event="Entered" object="Door" component="Ixtarex.Engine.TriggerZoneBoxComponent" run="stop.in" goto="Open"/&gt;
    ///   &lt;/state&gt;
    /// &lt;/sequence&gt;
    /// </code>
    /// A block's type is its [SequenceBlock] name; ports are "blockId.portName". A link leads a
    /// flow output to an input, or a result to a parameter. An "on" without a component listens to
    /// the owner itself.
    /// </summary>
    public static class SequenceLoader
    {
        /// <param name="reflection">Where block types and events are looked up; null for SequenceReflection.Instance.</param>
        /// <param name="initBlocks">Calls each block's Init once it is loaded.</param>
        /// <param name="debug">Gives the sequence a DebugContext, so that blocks marked breakpoint stop the host.</param>
        /// <param name="anyEvent">Lets states listen to events that are not [Scriptable].</param>
        /// <param name="profile">Shows each block run through the Profiler callbacks.</param>
        /// <param name="sourcePath">The file's path, named in errors.</param>
        public static Sequence FromXml(XDocument xml, SequenceReflection reflection, bool initBlocks, bool debug, bool anyEvent, bool profile, string sourcePath)
        {
            var sequence = new Sequence
            {
                Reflection = reflection ?? SequenceReflection.Instance,
                AnyEvent = anyEvent,
                Profile = profile,
                SourcePath = sourcePath,
                DebugContext = debug ? new SequenceDebugContext() : null,
            };
            try
            {
                Read(xml.Root, sequence);
            }
            catch (Exception exception)
            {
                throw new SequenceException(sourcePath + ": " + exception.Message, exception);
            }
            if (initBlocks)
            {
                foreach (var block in sequence.Blocks)
                    block.Init();
            }
            return sequence;
        }

        static void Read(XElement root, Sequence sequence)
        {
            if (root == null || root.Name != "sequence")
                throw new SequenceException("the root element is not <sequence>");

            var blocks = new Dictionary<string, Block>();
            foreach (var element in root.Elements("block"))
            {
                string id = Required(element, "id");
                Type type = sequence.Reflection.GetBlockType(Required(element, "type"));
                if (type == null)
                    throw new SequenceException("unknown block type " + element.Attribute("type").Value);
                var block = (Block)Activator.CreateInstance(type);
                block.Id = id;
                block.Breakpoint = (bool?)element.Attribute("breakpoint") ?? false;
                foreach (var property in element.Elements("property"))
                    block.SetProperty(Required(property, "name"), Required(property, "value"));
                if (!blocks.TryAdd(id, block))
                    throw new SequenceException("two blocks have the id " + id);
                sequence.Blocks.Add(block);
            }

            foreach (var element in root.Elements("link"))
            {
                var from = Port(blocks, Required(element, "from"));
                var to = Port(blocks, Required(element, "to"));
                bool flow = (from.Kind == ConnectionKind.Output || from.Kind == ConnectionKind.EventOutput) && to.Kind == ConnectionKind.Input;
                bool data = from.Kind == ConnectionKind.Result && to.Kind == ConnectionKind.Parameter && !to.Connected;
                if (!flow && !data)
                    throw new SequenceException("cannot link " + element.Attribute("from").Value + " to " + element.Attribute("to").Value);
                (flow ? from : to).Links.Add(flow ? to : from);
            }

            foreach (var element in root.Elements("state"))
            {
                var state = new SequenceState { Name = Required(element, "name"), Enter = Input(blocks, (string)element.Attribute("enter")) };
                foreach (var on in element.Elements("on"))
                {
                    state.Events.Add(new SequenceEvent
                    {
                        Event = Required(on, "event"),
                        Object = (string)on.Attribute("object"),
                        Component = (string)on.Attribute("component"),
                        Run = Input(blocks, (string)on.Attribute("run")),
                        Goto = (string)on.Attribute("goto"),
                    });
                }
                if (!sequence.States.TryAdd(state.Name, state))
                    throw new SequenceException("two states are named " + state.Name);
            }

            sequence.StartState = Required(root, "start");
            if (!sequence.States.ContainsKey(sequence.StartState))
                throw new SequenceException("no start state " + sequence.StartState);
            foreach (var state in sequence.States.Values)
            {
                foreach (var on in state.Events)
                {
                    if (on.Goto != null && !sequence.States.ContainsKey(on.Goto))
                        throw new SequenceException("state " + state.Name + " goes to unknown state " + on.Goto);
                }
            }
        }

        static string Required(XElement element, string name)
        {
            var attribute = element.Attribute(name);
            if (attribute == null)
                throw new SequenceException("<" + element.Name + "> has no " + name);
            return attribute.Value;
        }

        static Block.Connection Port(Dictionary<string, Block> blocks, string reference)
        {
            int dot = reference.IndexOf('.');
            Block block;
            Block.Connection port = null;
            if (dot > 0 && blocks.TryGetValue(reference.Substring(0, dot), out block))
                port = block.GetConnection(reference.Substring(dot + 1));
            if (port == null)
                throw new SequenceException("no port " + reference);
            return port;
        }

        static Block.Connection Input(Dictionary<string, Block> blocks, string reference)
        {
            if (reference == null)
                return null;
            var port = Port(blocks, reference);
            if (port.Kind != ConnectionKind.Input)
                throw new SequenceException(reference + " is not an input");
            return port;
        }
    }
}
