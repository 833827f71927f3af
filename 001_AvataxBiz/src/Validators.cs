using System.Text.RegularExpressions;

namespace Avatax.Biz
{
    // Validators class
    // Check values for different data types and formats

    public static class Validators
    {
        // Validate email
        // It uses REGEX to validate, the given email is checked is in the Email format.
        //
        // email: email
        //
        // Return: If email is validated returns true, otherwise false
        public static bool IsValidEmail(string email)
        {
            
            // The top-level domain must be 2 to 4 letters, so longer ones such as ".museum" are
            // rejected.
            string strRegex = @"^[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,4}$";
            Regex re = new Regex(strRegex, RegexOptions.IgnoreCase);

            return re.IsMatch(email);
            
        }

        // Validate password
        // It uses REGEX to validate, the given password is checked if format is valid, useful to create a new user to app.
        //
        // password: password
        //
        // Return: If password is validated returns true, otherwise false
        public static bool IsValidPassword(string password)
        {
            
            // The password needs 4 to 10 characters in total with at least one digit; "abc1"
            // passes and "abcd" fails.
            string strRegex = @"^(?=.*\d).{4,10}$";
            Regex re = new Regex(strRegex, RegexOptions.IgnoreCase);
            
            // Regex.IsMatch throws on null input, so a null password is not reported as false.
            return re.IsMatch(password);
            
        }
    }
}
