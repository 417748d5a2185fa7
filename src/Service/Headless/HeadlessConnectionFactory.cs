using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Service.Configurator;

namespace Shared.Service.Headless;

/// <summary>
/// Serves one client of the service endpoint. A UI speaks JSON-RPC, so its first message is a JSON
/// object, and it goes to the UI handler; any other client is the configurator tool, whose lines
/// are commands answered one line each.
/// </summary>
public class HeadlessConnectionFactory
{
    private readonly ConfigureParser _configureParser;
    private readonly ServiceUiHandler _uiHandler;

    public HeadlessConnectionFactory(ConfigureParser configureParser, ServiceUiHandler uiHandler)
    {
        _configureParser = configureParser;
        _uiHandler = uiHandler;
    }

    /// <summary>
    /// Returns once a UI is handed over, or when the configurator goes away. Throws IOException
    /// when the client leaves before its first message.
    /// </summary>
    public async Task HandleConnectionAsync(ITextMessageCommunication communication)
    {
        var firstMessage = await communication.ReadMessageAsync();
        if (firstMessage.TrimStart().StartsWith('{'))
        {
            if (_uiHandler.CreateLiveApp(new PrefetchedTextMessageCommunication(communication, firstMessage)) == null)
            {
                communication.Dispose();
            }
            return;
        }

        await ServeConfiguratorAsync(communication, firstMessage);
    }

    private async Task ServeConfiguratorAsync(ITextMessageCommunication communication, string command)
    {
        Log.Info("Configurator connected.");
        try
        {
            while (true)
            {
                var answer = _configureParser.Parse(command);
                _uiHandler.ConfigurationChanged();
                await communication.SendMessageAsync(answer + "\n");
                command = await communication.ReadMessageAsync();
            }
        }
        catch (IOException)
        {
        }
        catch (Exception e)
        {
            Log.Error($"Configurator command failed: {e.Message}");
        }
        finally
        {
            Log.Info("Configurator disconnected.");
            communication.Dispose();
        }
    }
}
