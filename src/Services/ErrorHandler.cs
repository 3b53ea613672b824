/*
 * Wraps WinForms message boxes for errors, information and yes/no confirmation. Error text is
 * built from the innermost exception. It combines the caller's action description, a fixed
 * explanation chosen by exception type or PostgreSQL SQLSTATE, and the raw exception message.
 * UserFriendlyException lets code pass its own explanation through unchanged.
 */
using Npgsql;

namespace ComputerSalesApp.Services;

internal static class ErrorHandler
{
    public static void Show(string title, string userAction, Exception ex)
    {
        MessageBox.Show(
            BuildMessage(userAction, ex),
            title,
            MessageBoxButtons.OK,
            MessageBoxIcon.Error);
    }

    public static void ShowInfo(string title, string message)
    {
        MessageBox.Show(
            message,
            title,
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }

    public static bool Confirm(string message)
    {
        // Returns true only when the user answers Yes.
        return MessageBox.Show(
            message,
            "Подтверждение",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question) == DialogResult.Yes;
    }

    private static string BuildMessage(string userAction, Exception ex)
    {
        // GetBaseException follows InnerException down to the innermost exception, so a wrapped
        // PostgresException is still classified by its own type and code.
        var baseEx = ex.GetBaseException();
        var friendly = GetFriendlyText(baseEx);

        // For example, an action text "Saving order" with a unique violation gives that action, a
        // blank line, the duplicate-record explanation, a blank line, then the details label and
        // the server's original message.
        return $"{userAction}\n\n{friendly}\n\nТехнические подробности:\n{baseEx.Message}";
    }

    private static string GetFriendlyText(Exception ex)
    {
        // This check comes before the switch, so a UserFriendlyException shows its own message
        // instead of falling to the generic default.
        if (ex is UserFriendlyException)
            return ex.Message;

        switch (ex)
        {
            case FileNotFoundException or FileLoadException:
                return "Не найдена или не загрузилась одна из библиотек приложения. Откройте проект в Visual Studio, выполните Restore NuGet Packages и Rebuild Solution.";

            case TimeoutException:
                return "Превышено время ожидания операции. Проверьте интернет, доступность сервера PostgreSQL и попробуйте снова.";

            // PostgresException derives from NpgsqlException and must stay above that case, or its
            // SQLSTATE mapping would never be reached.
            case PostgresException pgEx:
                // Any SQLSTATE code not listed here falls to a generic PostgreSQL message.
                return pgEx.SqlState switch
                {
                    "23505" => "Такая запись уже существует. Проверьте поля, которые должны быть уникальными.",
                    "23503" => "Нельзя выполнить операцию, потому что запись связана с другими таблицами. Например, нельзя удалить товар, который уже есть в заказах или остатках.",
                    "23502" => "Не заполнено обязательное поле.",
                    "23514" => "Нарушено проверочное ограничение БД. Проверьте количество, цену, вместимость, дату рождения или статус.",
                    "22P02" => "Некорректный формат значения. Проверьте введённые числа и даты.",
                    "42883" => "В базе данных не найдена нужная функция. Проверьте, что выполнен SQL-скрипт создания функции авторизации.",
                    "42P01" => "В базе данных не найдена нужная таблица или представление. Проверьте, что выполнен SQL-скрипт создания таблиц.",
                    "42703" => "В базе данных не найден нужный столбец. Проверьте, что структура БД соответствует проекту.",
                    "3F000" => "Не найдена схема syvivel. Проверьте search_path и подключение под нужным пользователем.",
                    "28P01" => "Неверный логин или пароль для подключения к PostgreSQL.",
                    "42501" => "Недостаточно прав для выполнения операции в базе данных.",
                    _ => "PostgreSQL вернул ошибку при выполнении операции."
                };

            // Reached for Npgsql errors that carry no server SQLSTATE, such as failures while
            // connecting.
            case NpgsqlException:
                return "Не удалось выполнить запрос к PostgreSQL. Проверьте подключение к серверу, строку подключения и наличие объектов БД.";

            case InvalidOperationException:
                return "Операцию нельзя выполнить в текущем состоянии приложения. Проверьте выбранную запись и повторите попытку.";

            default:
                return "Произошла непредвиденная ошибка приложения.";
        }
    }
}

/// <summary>
/// Carries a message meant to be shown as is; GetFriendlyText returns that message in place of a
/// type-based explanation.
/// </summary>
internal sealed class UserFriendlyException : Exception
{
    public UserFriendlyException(string message) : base(message)
    {
    }
}
