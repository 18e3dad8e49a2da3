namespace Briviria.RyServer
{
	/// <summary>
	/// DefaultDataAdapter provides default implementation of reportserver data adapter.
	/// </summary>
	public class DefaultDataAdapter
	{
		/// <summary>
		/// Only subclasses or this assembly can create adapters.
		/// </summary>
		protected internal DefaultDataAdapter()
		{
		}

		internal IServerContext svrCtx = null;
		internal IRowSet rowset = null;

		/// <summary>
		/// Returns server context.
		/// </summary>
		protected IServerContext ServerContext
		{
			get
			{
				return svrCtx;
			}
		}

		/// <summary>
		/// Init always runs before PrepareData. PrepareData receives rowset as currently assigned,
		/// which is null if it was never set.
		/// </summary>
		internal void Execute()
		{
			Init();
			PrepareData(rowset);
		}

		/// <summary>
		/// Initialize.
		/// </summary>
		protected virtual void Init()
		{
		}

		/// <summary>
		/// Prepares data for rowset.
		/// </summary>
		/// <param name="rowset"></param>
		protected virtual void PrepareData(IRowSet rowset)
		{
		}
	}
}
