/*
 * Wraps IUserMessages so callers pass a tuple of titles and message ids plus format arguments.
 * Each Post or RequestInput helper adds GlobalShortcut.Settings.UserMessagesPoster and a context,
 * empty unless the tuple carries one. It forwards to PostUserMessage, PostConfirmableUserMessage,
 * PostProgress or RequestInput. Async variants call the matching synchronous helper or service
 * method and return the resulting model's Task. Translate resolves a resource id or literal text
 * for a culture and fills its placeholders with arguments resolved the same way.
 */
using System.Globalization;
using System.Threading.Tasks;
using Core.Shared.Interfaces.UserMessageService;
using Core.Shared.Interfaces.UserMessageService.Models;
using Core.Shared.Translations;
using Core.Shared.Utilities.Global;

public static class UserMessagesExtensions
{
    /// <summary>
    /// Context for every helper whose tuple has no Context field.
    /// </summary>
    static string NoContext => string.Empty;

    /// <summary>
    /// A null culture falls back to CultureInfo.CurrentCulture at call time. The positional call
    /// then binds to the private overload, whose parameter order matches exactly.
    /// </summary>
    public static string Translate(this string idOrMessage, CultureInfo culture,
        params string[] arguments)
    {
        return Translate(idOrMessage, arguments,
            culture ?? CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// The six plain Post helpers differ only in the UserMessageType they pass: Informational,
    /// Warning, Error and their Notification forms. The tuple's MessageOrId is forwarded as the
    /// message, and arguments are passed as given.
    /// </summary>
    public static UserMessageModel PostInformational(
        this IUserMessages userMessages, (string Title, string MessageOrId) message,
        params string[] arguments)
    {
        return userMessages.PostUserMessage(UserMessageType.Informational,
            GlobalShortcut.Settings.UserMessagesPoster, NoContext, message.Title,
            message.MessageOrId, arguments);
    }

    public static UserMessageModel PostWarning(
        this IUserMessages userMessages, (string Title, string MessageOrId) message,
        params string[] arguments)
    {
        return userMessages.PostUserMessage(UserMessageType.Warning,
            GlobalShortcut.Settings.UserMessagesPoster, NoContext, message.Title,
            message.MessageOrId, arguments);
    }

    public static UserMessageModel PostError(
        this IUserMessages userMessages, (string Title, string MessageOrId) message,
        params string[] arguments)
    {
        return userMessages.PostUserMessage(UserMessageType.Error,
            GlobalShortcut.Settings.UserMessagesPoster, NoContext, message.Title,
            message.MessageOrId, arguments);
    }

    public static UserMessageModel PostInformationalNotification(
        this IUserMessages userMessages, (string Title, string MessageOrId) message,
        params string[] arguments)
    {
        return userMessages.PostUserMessage(UserMessageType.InformationalNotification,
            GlobalShortcut.Settings.UserMessagesPoster, NoContext, message.Title,
            message.MessageOrId, arguments);
    }

    public static UserMessageModel PostWarningNotification(
        this IUserMessages userMessages, (string Title, string MessageOrId) message,
        params string[] arguments)
    {
        return userMessages.PostUserMessage(UserMessageType.WarningNotification,
            GlobalShortcut.Settings.UserMessagesPoster, NoContext, message.Title,
            message.MessageOrId, arguments);
    }

    public static UserMessageModel PostErrorNotification(
        this IUserMessages userMessages, (string Title, string MessageOrId) message,
        params string[] arguments)
    {
        return userMessages.PostUserMessage(UserMessageType.ErrorNotification,
            GlobalShortcut.Settings.UserMessagesPoster, NoContext, message.Title,
            message.MessageOrId, arguments);
    }

    /// <summary>
    /// The confirmation helpers go to PostConfirmableUserMessage with an extra YesNoOrId element;
    /// its result is returned typed as UserMessageModel here.
    /// </summary>
    public static UserMessageModel PostInformationalWithConfirmation(
        this IUserMessages userMessages,
        (string Title, string QuestionOrId, string YesNoOrId) message,
        params string[] arguments)
    {
        return userMessages.PostConfirmableUserMessage(
            UserMessageType.InformationalWithConfirmation,
            GlobalShortcut.Settings.UserMessagesPoster, NoContext, message.Title,
            message.QuestionOrId, message.YesNoOrId, arguments);
    }

    /// <summary>
    /// Posts like PostInformationalWithConfirmation but returns the model's Task as a plain Task,
    /// so awaiting it only signals completion.
    /// </summary>
    public static Task PostInformationalWithConfirmationAsync(
        this IUserMessages userMessages,
        (string Title, string QuestionOrId, string YesNoOrId) message,
        params string[] arguments)
    {
        return userMessages.PostConfirmableUserMessage(
            UserMessageType.InformationalWithConfirmation,
            GlobalShortcut.Settings.UserMessagesPoster, NoContext, message.Title,
            message.QuestionOrId, message.YesNoOrId, arguments).Task;
    }

    /// <summary>
    /// The error and warning confirmation helpers match PostInformationalWithConfirmation except
    /// for the message type.
    /// </summary>
    public static UserMessageModel PostErrorWithConfirmation(
        this IUserMessages userMessages,
        (string Title, string QuestionOrId, string YesNoOrId) message,
        params string[] arguments)
    {
        return userMessages.PostConfirmableUserMessage(
            UserMessageType.ErrorWithConfirmation,
            GlobalShortcut.Settings.UserMessagesPoster, NoContext, message.Title,
            message.QuestionOrId, message.YesNoOrId, arguments);
    }

    public static UserMessageModel PostWarningWithConfirmation(
        this IUserMessages userMessages,
        (string Title, string QuestionOrId, string YesNoOrId) message,
        params string[] arguments)
    {
        return userMessages.PostConfirmableUserMessage(
            UserMessageType.WarningWithConfirmation,
            GlobalShortcut.Settings.UserMessagesPoster, NoContext, message.Title,
            message.QuestionOrId, message.YesNoOrId, arguments);
    }

    /// <summary>
    /// A three-element tuple selects this overload with an empty context; a four-element tuple
    /// starting with Context selects the other.
    /// </summary>
    public static ConfirmableUserMessageModel PostYesNo(
        this IUserMessages userMessages,
        (string Title, string QuestionOrId, string YesNoOrId) message,
        params string[] arguments)
    {
        return userMessages.PostConfirmableUserMessage(UserMessageType.YesNo,
            GlobalShortcut.Settings.UserMessagesPoster, NoContext, message.Title,
            message.QuestionOrId, message.YesNoOrId, arguments);
    }

    /// <summary>
    /// Posts at once and returns the model's Task; DownloadFileAsync awaits it and reads
    /// IsConfirmed from the result.
    /// </summary>
    public static Task<ConfirmableUserMessageModel> PostYesNoAsync(
        this IUserMessages userMessages,
        (string Title, string QuestionOrId, string YesNoOrId) message,
        params string[] arguments)
    {
        return PostYesNo(userMessages, message, arguments).Task;
    }

    public static ConfirmableUserMessageModel PostYesNo(
        this IUserMessages userMessages,
        (string Context, string Title, string QuestionOrId, string YesNoOrId) message,
        params string[] arguments)
    {
        return userMessages.PostConfirmableUserMessage(UserMessageType.YesNo,
            GlobalShortcut.Settings.UserMessagesPoster, message.Context, message.Title,
            message.QuestionOrId, message.YesNoOrId, arguments);
    }

    public static Task<ConfirmableUserMessageModel> PostYesNoAsync(
        this IUserMessages userMessages,
        (string Context, string Title, string QuestionOrId, string YesNoOrId) message,
        params string[] arguments)
    {
        return PostYesNo(userMessages, message, arguments).Task;
    }

    /// <summary>
    /// The inner call passes seven separate arguments, so it reaches the IUserMessages member
    /// rather than this tuple extension. Both flags default to false.
    /// </summary>
    public static ProgressUserMessageModel PostProgress(this IUserMessages userMessages,
        (string Title, string Filename, string DescriptionOrId) message,
        bool isIndeterminate = false, bool isCancelable = false)
    {
        return userMessages.PostProgress(GlobalShortcut.Settings.UserMessagesPoster,
            NoContext, message.Title, message.Filename, message.DescriptionOrId,
            isIndeterminate, isCancelable);
    }

    /// <summary>
    /// ChooseURLAsync uses the async form of this five-element overload; prefill seeds the input,
    /// and previouslyUsedInputs is forwarded unchanged.
    /// </summary>
    public static InputUserMessageModel RequestInput(this IUserMessages userMessages,
        (string Title, string DescriptionOrId, string LabelTextOrId, string prefill,
            System.Collections.Generic.IList<string> previouslyUsedInputs)
            message)
    {
        return userMessages.RequestInput(GlobalShortcut.Settings.UserMessagesPoster,
            NoContext, message.Title, message.DescriptionOrId, message.LabelTextOrId,
            message.prefill, message.previouslyUsedInputs);
    }

    public static Task<InputUserMessageModel> RequestInputAsync(
        this IUserMessages userMessages,
        (string Title, string DescriptionOrId, string LabelTextOrId, string prefill,
            System.Collections.Generic.IList<string> previouslyUsedInputs)
            message)
    {
        // Returns the Task of the model RequestInput produced, so the request is posted before the
        // caller awaits.
        return RequestInput(userMessages, message).Task;
    }

    /// <summary>
    /// Same as the five-element overload, except the tuple's first element becomes the context.
    /// </summary>
    public static InputUserMessageModel RequestInput(this IUserMessages userMessages,
        (string Context, string Title, string DescriptionOrId, string LabelTextOrId,
            string prefill, System.Collections.Generic.IList<string> previouslyUsedInputs)
            message)
    {
        return userMessages.RequestInput(GlobalShortcut.Settings.UserMessagesPoster,
            message.Context, message.Title, message.DescriptionOrId, message.LabelTextOrId,
            message.prefill, message.previouslyUsedInputs);
    }

    public static Task<InputUserMessageModel> RequestInputAsync(
        this IUserMessages userMessages,
        (string Context, string Title, string DescriptionOrId, string LabelTextOrId,
            string prefill, System.Collections.Generic.IList<string> previouslyUsedInputs)
            message)
    {
        return RequestInput(userMessages, message).Task;
    }

    static string Translate(string idOrMessage, string[] arguments,
        CultureInfo culture)
    {
        // GetString returns null when no resource has that name, so the given text is used as is;
        // callers may pass either a resource id or ready text.
        var message = Strings.ResourceManager.GetString(idOrMessage, culture) ??
                      idOrMessage;

        // Without arguments the message skips string.Format, so literal braces in it are kept.
        if (arguments.IsNullOrEmpty()) return message;

        var translatedArguments = TranslateArguments(arguments, culture);

        // Placeholders take the translated arguments in order: message "{0} files" with argument
        // "12", which names no resource, gives "12 files". A placeholder index beyond the argument
        // count makes string.Format throw.
        return string.Format(message, translatedArguments);
    }

    /// <summary>
    /// Builds an object array of the same length as arguments, index for index, for the
    /// string.Format call.
    /// </summary>
    static object[] TranslateArguments(string[] arguments, CultureInfo culture)
    {
        var result = new object[arguments.Length];

        for (int i = 0; i < arguments.Length; i++)
        {
            // Each argument is looked up as an id in the same culture and otherwise kept as text.
            result[i] = Strings.ResourceManager.GetString(arguments[i], culture) ??
                        arguments[i];
        }

        return result;
    }
}
