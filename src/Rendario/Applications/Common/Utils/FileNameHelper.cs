/*
 * Validates user-entered file or project names. IsInvalid checks for emptiness and forbidden
 * characters, IsNormalized checks that the name survives path normalization under a directory, and
 * GetInvalidCharsList builds the readable character list used in messages.
 */
using System.IO;
using System.Linq;

namespace Rendario.Applications.Common.Utils
{
    public class FileNameHelper
    {
        /// <summary>
        /// Validates file name string.
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="fieldName"></param>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        public static bool IsInvalid(string fileName, string fieldName, out string errorMessage)
        {
            errorMessage = string.Empty;
            // Trim throws if fileName is null, and only the trimmed copy is checked.
            var trimmedName = fileName.Trim();

            if (string.IsNullOrEmpty(trimmedName))
            {
                errorMessage = fieldName + " cannot be empty";
            }

            if (Path.GetInvalidFileNameChars().Any(x => trimmedName.Contains(x.ToString())))
            {
                errorMessage = fieldName + " cannot contain any of these characters: " + GetInvalidCharsList();
            }

            // Returns true when a message was set, so true means the name is invalid.
            return !string.IsNullOrEmpty(errorMessage);
        }

        public static bool IsNormalized(string fileName, string directory, out string errorMessage)
        {
            errorMessage = string.Empty;

            try
            {
                var fullPath = Path.Combine(directory, fileName);
                var di = new DirectoryInfo(fullPath);

                // DirectoryInfo.FullName holds the normalized path, and Windows normalization
                // strips, for example, trailing spaces and dots, so any length mismatch flags the
                // name.
                if (fullPath.Length != di.FullName.Length)
                {
                    errorMessage = "Invalid Windows file system characters on the beginning or at the end of the project name.";
                    return false;
                }
            }
            catch (PathTooLongException)
            {
                errorMessage = "Project name is too long";
                return false;
            }
            catch (System.ArgumentException ex)
            {
                // ArgumentException covers names the path APIs reject outright, and its message is
                // appended for the user.
                errorMessage = fileName + " cannot be used as file or directory. " + ex.Message;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Prepares the list of invalid chars displayed in validation message.
        /// </summary>
        /// <returns></returns>
        public static string GetInvalidCharsList()
        {
            var invalids = string.Empty;

            foreach (var invalidChar in Path.GetInvalidFileNameChars())
            {
                // assume control characters have a codepoint lesser than space, skip them in the invalid chars listing
                if (invalidChar < ' ')
                {
                    continue;
                }

                // The separator goes before every character but the first, so the result has no
                // leading or trailing space.
                if (invalids.Length > 0)
                {
                    invalids += " ";
                }

                invalids += invalidChar;
            }

            return invalids;
        }
    }
}
