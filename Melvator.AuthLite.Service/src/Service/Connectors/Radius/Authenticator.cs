namespace Melvator.AuthLite.Service.Connectors.Radius
{
	/// <summary>
	/// Base class for an authenticator.
	/// </summary>
	abstract class Authenticator
	{
		/// <summary>
		/// Set only in the constructor and never replaced, so every Authenticate call on an
		/// instance uses the same connector.
		/// </summary>
		private ClutchRadiusConnector parentConnector;

		/// <summary>
		/// Base authenticator constructor.
		/// </summary>
		/// <param name="parent"></param>
		protected Authenticator(ClutchRadiusConnector parent)
		{
			// No null check: a null parent is stored as is and only shows up when a subclass reads
			// ParentConnector.
			this.parentConnector = parent;
		}

		#region Public Methods

		/// <summary>
		/// Performs authentication and short-circuits if authentication is
		/// complete.
		/// </summary>
		/// <param name="context"></param>
		/// <returns></returns>
		public abstract AuthenticatorResult Authenticate(
			RadiusAuthenticationContext context);

		#endregion

		#region Protected Members
		/// <summary>
		/// Gets the parent connector instance.
		/// </summary>
		protected ClutchRadiusConnector ParentConnector
		{
			get { return parentConnector; }
		}
		#endregion
	}
}
