namespace ZenveVia.Common.Tools
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// Содержит информацию для выполнения приложения
    /// </summary>
    [DataContract]
    public class ExecuteHiddenAppInfo
    {
        /// <summary>
        /// Only FilePath is set here, and it is stored without any check, even if null. The other
        /// members keep their defaults: Timeout is TimeSpan.Zero, Environment and OutputSizeLimit
        /// are null, and IncludeErrorToOutput is false.
        /// </summary>
        public ExecuteHiddenAppInfo(string filePath)
        {
            FilePath = filePath;
        }

        /// <summary>
        /// Исполняемый файл
        /// </summary>
        [DataMember]
        public string FilePath { get; set; }

        /// <summary>
        /// Аргументы для исполняемого файла
        /// </summary>
        [DataMember]
        public string Arguments { get; set; }

        /// <summary>
        /// Рабочая директория
        /// </summary>
        [DataMember]
        public string WorkingDirectory { get; set; }

        /// <summary>
        /// Переменные окружения
        /// </summary>
        [DataMember]
        public Dictionary<string, string> Environment { get; set; }

        /// <summary>
        /// Таймаут выполнения приложения
        /// </summary>
        [DataMember]
        public TimeSpan Timeout { get; set; }

        /// <summary>
        /// Включить в вывод поток ошибок (по умолчанию не включен)
        /// </summary>
        [DataMember]
        public bool IncludeErrorToOutput { get; set; }

        /// <summary>
        /// Лимит в символах на потоки output и error
        /// </summary>
        [DataMember]
        public int? OutputSizeLimit { get; set; }
    }
}
