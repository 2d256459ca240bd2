namespace Melvator.AuthLite.Protocol
{
	using System;

	/// <summary>
	/// Answers one request; the return value is the response.
	/// </summary>
	public delegate AuthLiteMessage AuthLiteMessageHandler(AuthLiteMessage request);

	/// <summary>
	/// Receives requests from clients and hands each to <see cref="MessageReceived"/>.
	/// </summary>
	public interface IConnector : IDisposable
	{
		event AuthLiteMessageHandler MessageReceived;

		void Start();

		void Stop();
	}
}
