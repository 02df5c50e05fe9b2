/*
 * A sequence value block that resolves a game object from a path relative to the script owner. The
 * object is looked up once per script context in Init, cached per context, returned by Get, and
 * dropped in OnStop. Setting Path raises PathChanged, whose handler reruns the parameterless Init
 * so the block's Text shows the new path.
 */
using System;
using System.Collections.Generic;
using Ixtarex.Sequences;

namespace Ixtarex.Engine
{
	[SequenceBlock("Game Object", "Value")]
	public class GameObjectBlock : ValueBlock
	{
		private string path;
		private Connection getConnection;
		/// <summary>
		/// Holds one resolved object per running context; entries are added in Init(context) and
		/// removed in OnStop.
		/// </summary>
		private Dictionary<IScriptContext, GameObject> objs = new Dictionary<IScriptContext, GameObject>();

		public GameObjectBlock()
		{
			getConnection = AddResult("get", null);
			path = "";
			this.PathChanged += GameObjectBlock_PathChanged;
		}

		public override void Init()
		{
			base.Init();
			this.Text = Path;
		}

        public override void Init(IScriptContext context)
        {
            base.Init(context);
            // Precondition: the script owner is a SequenceComponent, because the cast result is
            // used directly on the next line.
            var owner = context.GetScriptOwner() as SequenceComponent;
            var obj = owner.GameObject.FindObject(path);
            // A path that doesn't resolve fails the context's initialisation at once, so Get never
            // serves a missing object for a context that started.
            if (obj == null)
                throw new SequenceException(this, "Path " + this.Path + " does not exist");
            objs[context] = obj;
        }

        public override void OnStop(IScriptContext context)
        {
            base.OnStop(context);
            if (context != null)
                objs.Remove(context);
        }

		void GameObjectBlock_PathChanged(object sender, EventArgs e)
		{
			// The handler detaches itself while Init runs, so a PathChanged raised during Init
			// can't re-enter it, and then attaches again.
			this.PathChanged -= GameObjectBlock_PathChanged;
			this.Init();
			this.PathChanged += GameObjectBlock_PathChanged;
		}

		event EventHandler PathChanged;

		[BlockProperty]
		public string Path
		{
			get { return path; }
			set 
			{ 
				path = value; 
				OnPathChanged();
				base.OnChanged();
			}
		}

		void OnPathChanged()
		{
			if (this.PathChanged != null)
				PathChanged(this, EventArgs.Empty);
		}

		public override object Get(IScriptContext context)
		{
			GameObject obj;
			// A context that was never initialised or has already stopped gets null, because
			// TryGetValue leaves obj at its default.
			objs.TryGetValue(context, out obj);
			return obj;
		}

		public override bool CanWrite
		{
			get { return true; }
		}

		public override Type DataType
		{
			get { return typeof(GameObject); }
		}
	}
}
