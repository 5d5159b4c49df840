/*
 * Logs an exception, then shows a modal error box whose text depends on the exception type:
 * English when the UI language is English, Russian otherwise. Signature, connection and
 * file-access failures get fixed explanations, and any other exception shows its own message. The
 * log write is attempted before the box appears, and the box then points the user to that log.
 */
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;

namespace IxbeDor.Launcher;

internal static class ErrorDialog
{
    public static void Show(Exception exception)
    {
        ErrorLog.Write(exception);
        // Any language other than English gets the Russian text; en-US and en-GB both count as
        // English.
        var english = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "en";

        // Type patterns also match subclasses of these exceptions.
        var message = exception switch
        {
            CryptographicException => english
                ? "The update signature could not be verified. No changes were made."
                : "Проверка цифровой подписи обновления не пройдена. Действия отменены.",
            HttpRequestException => english
                ? "A secure connection to the update server could not be established. Check your connection and try again."
                : "Не удалось безопасно подключиться к серверу обновлений. Проверьте соединение и повторите попытку.",
            UnauthorizedAccessException => english
                ? "The launcher cannot access the game files. Check the folder permissions or move the game to a writable folder."
                : "Нет доступа к файлам игры. Переместите игру в доступный каталог или проверьте права.",
            _ => exception.Message
        };

        // Matches the logs folder under the base directory, where ErrorLog appends launcher.log.
        var details = english ? "Details were written to logs\\launcher.log." : "Подробности записаны в logs\\launcher.log.";
        _ = MessageBox.Show(
            message + "\r\n\r\n" + details,
            english ? "Piratia Online — error" : "Piratia Online — ошибка",
            MessageBoxButtons.OK,
            MessageBoxIcon.Error);
    }
}
