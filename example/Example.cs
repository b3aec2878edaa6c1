// Stands in for a COM client: creates MineTix.Mail, sets its properties late-bound by name,
// calls Send() and prints the result, RepeatCount and ErrMsg.
// Run: dotnet run example/Example.cs -- smtpServer=127.0.0.1 smtpPort=2525 mailTo=a@example.org ...
#:project ../src/Mail.csproj
#:property Nullable=disable
using System;

var mail = new MineTix.Mail();
foreach (string arg in args)
{
    int eq = arg.IndexOf('=');
    var property = typeof(MineTix.Mail).GetProperty(arg.Substring(0, eq));
    string value = arg.Substring(eq + 1);
    if (property.PropertyType == typeof(string[]))
        property.SetValue(mail, value.Split(','));
    else
        property.SetValue(mail, Convert.ChangeType(value, property.PropertyType));
}
Console.WriteLine(mail.Send());
Console.WriteLine(mail.RepeatCount);
Console.WriteLine(mail.ErrMsg);
