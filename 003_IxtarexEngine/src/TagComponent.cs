using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Ixtarex.Aspects;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Base class for all tags.
    /// </summary>
    /// <remarks>
    /// A GameObject that does not have the tag takes the tagged state of its parent.
    /// This way, the tag is seen as "inherited" by the children GameObjects, which is
    /// what we normally want.
    /// </remarks>
    public abstract class TagComponent : Component, IFastAccess
    {
        /// <summary>
        /// Token table shared by every tag subclass, built once under the type lock.
        /// </summary>
        private static Dictionary<FastTokenKey, int> FastAccessData;

        /// <summary>
        /// Should we ignore the tag?
        /// </summary>
        public bool Ignore { get; protected set; }
		
		#region Fast Access
        void IFastAccess.SetFastValue(int token, int level, object value)
        {
            if (level != 0)
            {
                base.SetFastValueInternal(token, --level, value);
                return;
            }
            switch (token)
			{
				case 1:
				{
					this.Ignore = (bool)value;
					break;
				}
				default:
				{
					throw new FastAccessException(token);
				}
			}
        }

        object IFastAccess.GetFastValue(int token, int level)
        {
            if (level != 0)
            {
                return base.GetFastValueInternal(token, --level);
            }
            switch (token)
			{
				case 1:
				{
					return this.Ignore;
				}
			}
			throw new FastAccessException(token);
        }
		
		[MethodImpl(MethodImplOptions.Synchronized)]
		static new protected int FastGetTokenInternal(FastTokenKey fastTokenKey, int level)
        {
			if (FastAccessData == null)
			{
				FastAccessData = new System.Collections.Generic.Dictionary <FastTokenKey, int> (1)
				{
					{new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.TagComponent", "Ignore"), 1}
				};
			}
			
			int token;
			if (!FastAccessData.TryGetValue(fastTokenKey, out token))
			{
				token = Component.FastGetTokenInternal(fastTokenKey, level + 1);
			}
			else
			{
				token |= (level << 24);
			}
			return token;
        }

		static new protected int ResolveFastToken(FastTokenKey fastTokenKey, int level) => FastGetTokenInternal(fastTokenKey, level);
		static protected int GetFastToken(FastTokenKey fastTokenKey, int level) => FastGetTokenInternal(fastTokenKey, level);
        #endregion
    }
}
