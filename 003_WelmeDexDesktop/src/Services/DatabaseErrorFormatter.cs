/*
 * Turns a database exception chain into one message for the user. It flattens the chain's messages
 * into a single string, matches that string case-insensitively against known error phrases, and
 * puts the matching hint in front of the full detail.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelmeDex.Desktop.Services
{
    public static class DatabaseErrorFormatter
    {
        public static string ToUserMessage(Exception exception)
        {
            var flattened = Flatten(exception);
            var lower = flattened.ToLowerInvariant();

            // The checks run from most specific to most generic. A file-open failure whose text
            // also mentions "database" therefore gets the file message, not the catch-all below.
            if (lower.Contains("i/o error during \"createfile (open)\"") ||
                lower.Contains("error while trying to open file"))
            {
                return "Không mở được file database WelmeDex. Kiểm tra Firebird Server đang chạy, đường dẫn DB đúng và không có chương trình nào đang mở DB trực tiếp bằng Embedded.\n\nChi tiết: " + flattened;
            }

            if (lower.Contains("unable to complete network request") ||
                lower.Contains("connection refused") ||
                lower.Contains("actively refused") ||
                lower.Contains("không thể kết nối") ||
                lower.Contains("cannot attach to password database"))
            {
                return "Không kết nối được Firebird Server tại localhost:3050. Vui lòng kiểm tra service Firebird Server đã chạy trước khi mở WelmeDex.\n\nChi tiết: " + flattened;
            }

            if (lower.Contains("unsupported on-disk structure") || lower.Contains("wrong ods"))
            {
                return "Phiên bản Firebird Server không tương thích với file DB hiện tại. Desktop và Mobile Server phải dùng cùng một Firebird Server phù hợp với DB.\n\nChi tiết: " + flattened;
            }

            // This is the catch-all for any text naming database, firebird, gds or sql. Anything
            // else returns the flattened text unchanged, and a null exception returns an empty
            // string.
            if (lower.Contains("database") || lower.Contains("firebird") || lower.Contains("gds") || lower.Contains("sql"))
            {
                return "Lỗi kết nối CSDL WelmeDex. Vui lòng kiểm tra Firebird Server, file DB và quyền truy cập.\n\nChi tiết: " + flattened;
            }

            return flattened;
        }

        private static string Flatten(Exception exception)
        {
            var parts = new List<string>();
            // Walks from the outer exception to the inner ones and skips blank messages. For
            // example, "A" wrapping "B" wrapping "A" yields "A | B", because Distinct drops the
            // repeated message.
            for (var current = exception; current != null; current = current.InnerException)
            {
                if (!string.IsNullOrWhiteSpace(current.Message))
                {
                    parts.Add(current.Message.Trim());
                }
            }

            return string.Join(" | ", parts.Distinct());
        }
    }
}
