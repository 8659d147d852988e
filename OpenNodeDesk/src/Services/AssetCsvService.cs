/*
 * Converts server assets to and from comma-separated text. Import reads the first non-blank line
 * as the header and then turns each later row into a `ServerAsset`. Each row goes through
 * `ParseCsvLine`, then `UnsanitizeFromCsv`, then `MapFieldsToAsset`, which finds columns by header
 * name or falls back to position. Rows that fail become `CsvImportError` entries instead of
 * stopping the import. Export writes only the selected columns, and every cell passes through
 * `SanitizeForCsv`. The export header texts are the same strings the importer tries first, so an
 * exported file can be imported back.
 */
using System.IO;
using System.Linq;
using System.Text;
using OpenNodeDesk.Models;

namespace OpenNodeDesk.Services;

    /// <summary>
    /// 资产 CSV 导入/导出服务。
    /// 自动智能匹配并解析”分组、名称、IP 和端口、账号、密码、到期时间、负责人、备注1-4”全量字段。
    /// </summary>
    public static class AssetCsvService
    {
        /// <summary>
        /// Leading characters that spreadsheet programs read as the start of a formula or a control
        /// character. Export escapes a value starting with one of these with an apostrophe, and
        /// import removes that apostrophe again.
        /// </summary>
        private static readonly string[] DangerousFormulaPrefixes = { "=", "+", "-", "@", "\t", "\r", "\n" };

        /// <summary>
        /// 解析 CSV 导入文本并模糊匹配资产属性
        /// </summary>
        /// <param name="csvContent">CSV 文本内容</param>
        /// <returns>成功解析的资产列表及发生异常的行信息</returns>
        public static CsvImportResult ImportCsv(string csvContent)
        {
            var assets = new List<ServerAsset>();
            var errors = new List<CsvImportError>();

            // Null, empty or whitespace-only input gives an empty result with no errors, not a
            // failure.
            if (string.IsNullOrWhiteSpace(csvContent))
            {
                return new CsvImportResult { Assets = assets, Errors = errors };
            }

            using var reader = new StringReader(csvContent);
            string? headerLine = null;
            int lineNumber = 0;

            // 读取标题行
            while (reader.ReadLine() is { } rawLine)
            {
                lineNumber++;
                if (string.IsNullOrWhiteSpace(rawLine)) continue;
                // The first non-blank line is always taken as the header, even if it holds data.
                // In that case no known column is found, and `MapFieldsToAsset` falls back to
                // reading values by position.
                headerLine = rawLine.Trim();
                break;
            }

            if (headerLine == null)
            {
                return new CsvImportResult { Assets = assets, Errors = errors };
            }

            // The header is split with the same parser as the data rows, so column indexes in
            // `headerMap` line up with field indexes.
            var headers = ParseCsvLine(headerLine);
            var headerMap = BuildHeaderMap(headers);

            while (reader.ReadLine() is { } rawLine)
            {
                lineNumber++;
                if (string.IsNullOrWhiteSpace(rawLine)) continue;

                try
                {
                    // Quotes are removed by `ParseCsvLine` first, so the apostrophe check sees the
                    // bare value.
                    var fields = ParseCsvLine(rawLine).Select(UnsanitizeFromCsv).ToList();
                    // Rows made only of separators, such as ",,,", are skipped without an error.
                    if (fields.All(string.IsNullOrWhiteSpace))
                    {
                        continue;
                    }

                    var asset = MapFieldsToAsset(headerMap, fields, headers);
                    if (asset != null)
                    {
                        assets.Add(asset);
                    }
                    else
                    {
                        // A null asset means the row gave no usable host, so it is reported as an
                        // address problem.
                        errors.Add(new CsvImportError
                        {
                            LineNumber = lineNumber,
                            LineContent = rawLine,
                            Message = LocalizationManager.Instance["Csv_ErrorIpPort"]
                        });
                    }
                }
                catch (Exception ex)
                {
                    // A failing row is recorded and the loop goes on with the next line, so one
                    // bad row does not lose the rest.
                    errors.Add(new CsvImportError
                    {
                        LineNumber = lineNumber,
                        LineContent = rawLine,
                        Message = ex.Message
                    });
                }
            }

            return new CsvImportResult { Assets = assets, Errors = errors };
        }

        /// <summary>
        /// 将资产列表导出为 CSV 格式文本（导出全部默认字段）
        /// </summary>
        /// <param name="assets">待导出的资源列表集合</param>
        /// <returns>生成的 CSV 格式文本</returns>
        public static string ExportCsv(IEnumerable<ServerAsset> assets)
        {
            return ExportCsv(assets, new ExportFieldSelection());
        }

        /// <summary>
        /// 将资产列表按照选择字段导出为 CSV 格式文本
        /// </summary>
        /// <param name="assets">待导出的资源列表集合</param>
        /// <param name="fields">导出字段选择器</param>
        /// <returns>生成的 CSV 格式文本</returns>
        public static string ExportCsv(IEnumerable<ServerAsset> assets, ExportFieldSelection fields)
        {
            // Columns are added in this fixed order, whatever order the selection properties are
            // set in. Each getter returns an already quoted cell.
            var columns = new List<(string Header, Func<ServerAsset, string> Getter)>();
            if (fields.Group) columns.Add(("分组", a => SanitizeForCsv(a.Group)));
            if (fields.Name) columns.Add(("服务器名称", a => SanitizeForCsv(a.Name)));
            if (fields.IpPort) columns.Add(("服务器IP和端口", a => SanitizeForCsv(FormatIpPort(a.Host, a.Port))));
            if (fields.Username) columns.Add(("账号", a => SanitizeForCsv(a.Username)));
            if (fields.Password) columns.Add(("密码", a => SanitizeForCsv(GetPlainPassword(a))));
            if (fields.SshKeyPath) columns.Add(("密钥路径", a => SanitizeForCsv(a.SshKeyPath)));
            if (fields.Expires) columns.Add(("到期时间", a => SanitizeForCsv(a.ExpiresOn?.ToString("yyyy-MM-dd") ?? "")));
            if (fields.Owner) columns.Add(("负责人", a => SanitizeForCsv(a.Owner)));
            if (fields.Note1) columns.Add(("其他备注1", a => SanitizeForCsv(a.CustomNote1)));
            if (fields.Note2) columns.Add(("其他备注2", a => SanitizeForCsv(a.CustomNote2)));
            if (fields.Note3) columns.Add(("其他备注3", a => SanitizeForCsv(a.CustomNote3)));
            if (fields.Note4) columns.Add(("其他备注4", a => SanitizeForCsv(a.CustomNote4)));
            if (fields.Protocol) columns.Add(("协议", a => SanitizeForCsv(a.Protocol)));
            if (fields.Port) columns.Add(("端口", a => SanitizeForCsv(a.Port.ToString())));

            var sb = new StringBuilder();
            // The header row is written even when `assets` is empty, so an empty export is still
            // one line.
            sb.AppendLine(string.Join(",", columns.Select(c => c.Header)));

            foreach (var asset in assets)
            {
                sb.AppendLine(string.Join(",", columns.Select(c => c.Getter(asset))));
            }

            return sb.ToString();
        }

        /// <summary>
        /// A plain-text `Password` wins. Only when it is null or empty is the stored encrypted
        /// value decrypted, and a null decryption result becomes an empty cell.
        /// </summary>
        private static string GetPlainPassword(ServerAsset asset)
        {
            if (!string.IsNullOrEmpty(asset.Password))
            {
                return asset.Password;
            }

            return CredentialProtector.Unprotect(asset.EncryptedPassword) ?? "";
        }

        private static string SanitizeForCsv(string input)
        {
            // An empty or null value is written as `""`, so every cell in the output is quoted.
            if (string.IsNullOrEmpty(input)) return "\"\"";

            var output = input;
            if (output.Length > 0)
            {
                // For example, "=SUM(A1)" becomes "'=SUM(A1)" and "-5" becomes "'-5".
                if (DangerousFormulaPrefixes.Contains(output[0].ToString()))
                {
                    output = "'" + output;
                }
            }

            // Inner quotes are doubled before wrapping: `say "hi"` becomes `"say ""hi"""`. Values
            // with no special characters are wrapped too, so `ParseCsvLine` reads every exported
            // cell the same way.
            if (output.Contains('"') || output.Contains(',') || output.Contains('\n') || output.Contains('\r'))
            {
                output = "\"" + output.Replace("\"", "\"\"") + "\"";
            }
            else
            {
                output = "\"" + output + "\"";
            }

            return output;
        }

        /// <summary>
        /// Undoes SanitizeForCsv's apostrophe, so an exported "'=1+2" imports back as "=1+2".
        /// </summary>
        private static string UnsanitizeFromCsv(string field) =>
            field.Length > 1 && field[0] == '\'' && DangerousFormulaPrefixes.Contains(field[1].ToString()) ? field[1..] : field;

        private static string FormatIpPort(string host, int port)
        {
            // With no host, the address cell is empty. On import, a row without an address and
            // without any field that looks like one is rejected.
            if (string.IsNullOrWhiteSpace(host)) return "";
            return $"{host}:{port}";
        }

        /// <summary>
        /// A single-line state machine. A quote toggles quoted mode, a doubled quote inside quotes
        /// gives one literal quote, and a comma or tab outside quotes ends a field. A line with n
        /// separators outside quotes gives n+1 fields, so a trailing comma yields a trailing empty
        /// field.
        /// </summary>
        private static List<string> ParseCsvLine(string line)
        {
            var fields = new List<string>();
            var current = new StringBuilder();
            bool inQuotes = false;

            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];

                if (inQuotes)
                {
                    if (c == '"')
                    {
                        // `i` is advanced past the second quote so that it is not read as the
                        // closing quote.
                        if (i + 1 < line.Length && line[i + 1] == '"')
                        {
                            current.Append('"');
                            i++;
                        }
                        else
                        {
                            inQuotes = false;
                        }
                    }
                    else
                    {
                        current.Append(c);
                    }
                }
                else
                {
                    // A quote in the middle of an unquoted field also opens quoted mode. For
                    // example, `ab"c,d"e` becomes the single field `abc,de`.
                    if (c == '"')
                    {
                        inQuotes = true;
                    }
                    else if (c == ',' || c == '\t')
                    {
                        // Trimming covers the whole collected text, so spaces just inside a pair
                        // of quotes are removed as well.
                        fields.Add(current.ToString().Trim());
                        current.Clear();
                    }
                    else
                    {
                        current.Append(c);
                    }
                }
            }

            // The last field has no separator after it and is added here. An empty line yields one
            // empty field.
            fields.Add(current.ToString().Trim());
            return fields;
        }

        private static Dictionary<string, int> BuildHeaderMap(List<string> headers)
        {
            // Lookups ignore case, so "name" and "Name" share one entry. When a header repeats,
            // the first column keeps the name.
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < headers.Count; i++)
            {
                var h = headers[i].Trim();
                if (!map.ContainsKey(h))
                {
                    map[h] = i;
                }
            }
            return map;
        }

        private static ServerAsset? MapFieldsToAsset(Dictionary<string, int> headerMap, List<string> fields, List<string> headers)
        {
            // Exact header names are tried first, in argument order. After that comes a
            // case-insensitive substring match, where column order wins over name order. A match
            // past the end of a short row is skipped, and nothing found gives "". Any header
            // found marks the file as headered.
            bool headerFound = false;
            string FindValue(params string[] possibleNames)
            {
                foreach (var name in possibleNames)
                {
                    if (headerMap.TryGetValue(name, out int index) && index < fields.Count)
                    {
                        headerFound = true;
                        return fields[index];
                    }
                }

                // 模糊模式
                for (int i = 0; i < headers.Count; i++)
                {
                    foreach (var name in possibleNames)
                    {
                        if (headers[i].Contains(name, StringComparison.OrdinalIgnoreCase))
                        {
                            headerFound = true;
                            if (i < fields.Count)
                            {
                                return fields[i];
                            }
                        }
                    }
                }

                return "";
            }

            // The lists are tried in the order written, so the more specific names come first. For
            // the address, "服务器IP和端口" is preferred over a plain "IP" column.
            var groupStr = FindValue("分组", "Group", "目录", "分类");
            var nameStr = FindValue("服务器名称", "服务器名", "名称", "Name", "主机名", "Title");
            var ipPortStr = FindValue("服务器IP和端口", "IP和端口", "IP", "Host", "地址", "ServerIP");
            var userStr = FindValue("账号", "用户名", "用户", "Username", "User", "账号/用户名");
            var passStr = FindValue("密码", "Password", "PSW", "口令");
            var expiresStr = FindValue("到期时间", "过期时间", "到期", "Expires", "ExpireTime");
            var ownerStr = FindValue("负责人", "Owner", "管理员", "Responsible");
            var note1Str = FindValue("其他备注1", "备注1", "备1", "Note1", "CustomNote1");
            var note2Str = FindValue("其他备注2", "备注2", "备2", "Note2", "CustomNote2");
            var note3Str = FindValue("其他备注3", "备注3", "备3", "Note3", "CustomNote3");
            var note4Str = FindValue("其他备注4", "备注4", "备4", "Note4", "CustomNote4");
            var protocolStr = FindValue("协议", "Protocol");
            var portStr = FindValue("端口", "Port");

            // When the first line names no known column and the row has at least two fields, the
            // values are taken by position. The order matches the default export: group, name,
            // address, account, password, expiry, owner, then notes 1 to 3.
            if (!headerFound && fields.Count > 1)
            {
                if (string.IsNullOrWhiteSpace(groupStr) && fields.Count > 0) groupStr = fields[0];
                if (string.IsNullOrWhiteSpace(nameStr) && fields.Count > 1) nameStr = fields[1];
                if (string.IsNullOrWhiteSpace(ipPortStr) && fields.Count > 2) ipPortStr = fields[2];
                if (string.IsNullOrWhiteSpace(userStr) && fields.Count > 3) userStr = fields[3];
                if (string.IsNullOrWhiteSpace(passStr) && fields.Count > 4) passStr = fields[4];
                if (string.IsNullOrWhiteSpace(expiresStr) && fields.Count > 5) expiresStr = fields[5];
                if (string.IsNullOrWhiteSpace(ownerStr) && fields.Count > 6) ownerStr = fields[6];
                if (string.IsNullOrWhiteSpace(note1Str) && fields.Count > 7) note1Str = fields[7];
                if (string.IsNullOrWhiteSpace(note2Str) && fields.Count > 8) note2Str = fields[8];
                if (string.IsNullOrWhiteSpace(note3Str) && fields.Count > 9) note3Str = fields[9];
            }

            if (string.IsNullOrWhiteSpace(ipPortStr))
            {
                foreach (var f in fields)
                {
                    if (!string.IsNullOrWhiteSpace(f))
                    {
                        if (f.Contains('.') || f.Contains(':') || f.Contains("localhost"))
                        {
                            ipPortStr = f;
                            break;
                        }
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(ipPortStr))
            {
                return null;
            }

            ParseHostAndPort(ipPortStr, out string host, out int parsedPort);

            // The host can still end up empty, for example when the address cell was just `""`,
            // which the quote stripping reduces to nothing.
            if (string.IsNullOrWhiteSpace(host))
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(portStr) && int.TryParse(portStr, out int manualPort) && manualPort > 0 && manualPort <= 65535)
            {
                parsedPort = manualPort;
            }

            // A row with no name is named after its host, so every imported asset has a visible
            // name.
            if (string.IsNullOrWhiteSpace(nameStr))
            {
                nameStr = host;
            }

            DateOnly? parsedExpires = null;
            if (!string.IsNullOrWhiteSpace(expiresStr))
            {
                // Text dates are tried first, using the current culture's date formats.
                if (DateOnly.TryParse(expiresStr.Trim(), out var d))
                {
                    parsedExpires = d;
                }
                else if (double.TryParse(expiresStr.Trim(), out var oa) && oa > 0 && oa < 2958466)
                {
                    // Otherwise the value is read as an OLE Automation date serial, the number
                    // form a spreadsheet stores. The upper bound keeps it inside the range
                    // `DateTime.FromOADate` accepts, and any fraction (the time of day) is
                    // dropped. Values that fit neither form leave the expiry empty.
                    parsedExpires = DateOnly.FromDateTime(DateTime.FromOADate(oa));
                }
            }

            // The protocol text is lowercased. A missing protocol column or an empty cell defaults
            // to `ProtocolKeys.Rdp`.
            var protocol = !string.IsNullOrWhiteSpace(protocolStr) ? protocolStr.ToLowerInvariant() : ProtocolKeys.Rdp;

            // A blank password is stored as null instead of an empty string, and all text fields
            // are trimmed.
            return new ServerAsset
            {
                Group = groupStr.Trim(),
                Name = nameStr.Trim(),
                Host = host.Trim(),
                Port = parsedPort,
                Username = userStr.Trim(),
                Owner = ownerStr.Trim(),
                ExpiresOn = parsedExpires,
                Protocol = protocol,
                CustomNote1 = note1Str.Trim(),
                CustomNote2 = note2Str.Trim(),
                CustomNote3 = note3Str.Trim(),
                CustomNote4 = note4Str.Trim(),
                Password = string.IsNullOrWhiteSpace(passStr) ? null : passStr.Trim()
            };
        }

        /// <summary>
        /// Splits at the last colon. The output parameters are set before any return, so callers
        /// always get a host (possibly empty) and a port.
        /// </summary>
        private static void ParseHostAndPort(string ipPortRaw, out string host, out int port)
        {
            host = "";
            port = ProtocolKeys.RdpDefaultPort;
            if (string.IsNullOrWhiteSpace(ipPortRaw)) return;

            var raw = ipPortRaw.Trim();
            
            int lastColonIndex = raw.LastIndexOf(':');
            // A colon at index 0, a value ending in ']' (a bracketed address such as "[::1]"), or
            // any '/' leaves the whole text as the host with the default port.
            if (lastColonIndex > 0 && !raw.EndsWith(']') && !raw.Contains('/'))
            {
                var h = raw.Substring(0, lastColonIndex).Trim();
                var pStr = raw.Substring(lastColonIndex + 1).Trim();
                if (int.TryParse(pStr, out var p) && p > 0 && p <= 65535)
                {
                    port = p;
                }
                host = h;
            }
            else
            {
                host = raw;
            }

            // Surrounding quotes are removed only after the split, so a quoted host without a port
            // ends up bare.
            if (host.StartsWith('"') && host.EndsWith('"') && host.Length >= 2)
            {
                host = host[1..^1];
            }
        }
    }
