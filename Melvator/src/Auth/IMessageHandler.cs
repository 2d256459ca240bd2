namespace Melvator.AuthLite.Auth
{
	using System;
	using Melvator.AuthLite.Protocol;

	/// <summary>
	/// Answers one request.
	/// </summary>
	public interface IMessageHandler : IDisposable
	{
		AuthLiteMessage HandleMessage(AuthLiteMessage message, IAuthContext context);
	}

	/// <summary>
	/// Makes the handler for each request of one message type.
	/// </summary>
	public interface IMessageHandlerFactory
	{
		IMessageHandler CreateNewMessageHandler(IAuthContext context);
	}
}
