/*
 * Editor component that binds a world game object pool to a template file. Setting TemplateName
 * loads the template, which fetches the world's pool for it. Setting the sizes, or attaching a
 * pool, pushes the component's sizes into the pool and parents it to this game object.
 * IsForPreloading decides when the pool is released: on stop for preloading pools, on Dispose
 * otherwise.
 */
using System;
using System.Linq;
using System.ComponentModel;
using Ixtarex.Templates;
using Ixtarex.Util;
using Ixtarex.Engine;
using Ixtarex.Aspects;

namespace Ixtarex.Engine
{
    [Component("Misc/Object Pool", sortComponents:false)]
    public partial class ObjectPoolComponent : Component, IDisposable, IFastAccess
    {
        private GameObjectPool pool;

        private int minSize;
        /// <summary>
        /// -1 is also the value DisposePool restores on a released pool.
        /// </summary>
        private int maxSize;

        private string templateName;
        private TObject template;

        public ObjectPoolComponent()
        {
            this.maxSize = -1;
            this.minSize = 0;
            IsForPreloading = false;
        }

        [FileName("All", "*.*")]
        public string TemplateName
        {
            get { return templateName; }
            set
            {
                // Setters react only to real changes, so assigning the same name does not reload
                // the file.
                if (templateName != value)
                {
                    templateName = value;
                    OnTemplateNameChanged();
                }
            }
        }
        public bool IsForPreloading { get; set; }

        public int InitialSize
        {
            get { return minSize; }
            set
            {
                if (minSize != value)
                {
                    minSize = value;
                    OnPoolChanged();
                }
            }
        }

        public int MaxSize
        {
            get { return maxSize; }
            set
            {
                if (maxSize != value)
                {
                    maxSize = value;
                    OnPoolChanged();
                }
            }
        }

        protected virtual void OnTemplateNameChanged()
        {
            var oldTemplate = template;
            template = null;
            // A missing file or an empty name leaves the template null, which later clears the
            // pool.
            if (!string.IsNullOrEmpty(templateName) && TalrolinStream.Exists(templateName))
            {
                template = TObject.FromFile(templateName);
            }
            // Only a different template reference triggers the pool update.
            if (template != oldTemplate)
            {
                OnTemplateChanged();
            }
        }

        protected virtual void OnTemplateChanged()
        {
            var oldPool = pool;
            pool = null;
            // Before the component is in a world no pool is fetched, so a template set early
            // leaves the pool null.
            if (template != null && GameObject.World != null)
            {
                // debug check: check for multiple pools to the same template
                var multiple =
                    GameObject.World.Root.AllComponents.OfType<ObjectPoolComponent>().FirstOrDefault(
                        c => c != this && c.Template != null && c.Template == template);

                // create pool
                pool = GameObject.World.GetGameObjectPool(template);
            }
            if (oldPool != pool)
            {
                // The old pool is detached before OnPoolChanged configures the new one; a null new
                // pool is simply left unset.
                if (oldPool != null)
                {
                    oldPool.Parent = null;
                    oldPool.Mandatory = false;
                }
                OnPoolChanged();
            }
        }

        /// <summary>
        /// Also called on size changes, so new sizes reach an attached pool at once.
        /// </summary>
        protected virtual void OnPoolChanged()
        {
            if (pool != null)
            {
                pool.Parent = GameObject;
                pool.Mandatory = true;
                pool.MaxSize = maxSize;
                pool.MinSize = minSize;
            }
        }

        [Browsable(true)]
        [InfoText]
        public string Usage
        {
            get
            {
                if (pool == null)
                    return "Pool not created.";
                // Ratios are shown as percentages with one decimal, e.g. 0.8534 prints 85.3%.
                return String.Format("Recycling efficiency = {0:0.0}%\r\n" +
                    "Memory efficiency = {1:0.0}%\r\n" +
                    "Total takes = {2}\r\n" +
                    "Total creates = {3}",
                pool.UsageInfo.RecyclingEfficiency * 100,
                pool.UsageInfo.MemoryEfficiency * 100,
                pool.UsageInfo.TotalTakeCount,
                pool.UsageInfo.TotalCreateCount);
            }
        }

        [Browsable(false)]
        public TObject Template
        {
            get { return template; }
        }

        public override void OnStop()
        {
            base.OnStop();
            if (IsForPreloading)
                DisposePool();
        }

        /// <summary>
        /// Resets the pool to MinSize 0 and MaxSize -1 and drops the reference; the component keeps
        /// its own sizes, and a second call does nothing.
        /// </summary>
        public void DisposePool()
        {
            if (pool != null)
            {
                pool.Parent = null;
                pool.Mandatory = false;
                pool.MinSize = 0;
                pool.MaxSize = -1;
                pool = null;
            }
        }


        public void Dispose()
        {
            if (!IsForPreloading)
                DisposePool();
        }
    }
}
