using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Web;
using Renrilio.Torravo.WebCaptureInterfaces;
using Renrilio.Torravo.WebCaptureInterfaces.Event;
using Renrilio.Torravo.WebToolkit;
using Renrilio.Torravo.WebToolkit.Json;

namespace Renrilio.Torravo.WebCaptureService
{
    /// <summary>
    /// Single instance with multiple concurrency: one object serves every request at the same time,
    /// so all instance state, such as _busyScanners, is shared by all sessions and all threads.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class WebScanServiceHost : IScanServiceJson, IDisposable, IAuthenticatedScanService
    {
        /// <summary>
        /// Static, unlike the rest of the state, and shared by AuthCreateSession, CreateSession and
        /// EndSession, so that creating and ending sessions, host launch and disposal included, run
        /// one at a time.
        /// </summary>
        private static object _sessionSync = new object();

        /// <summary>
        /// Maps a session id to the scanner model that session has reserved. Entries are added and
        /// removed only for remote requests, so local callers never reserve or hide scanners. At
        /// most one scanner is held per session: loading again replaces the entry.
        /// </summary>
        private ConcurrentDictionary<string, string> _busyScanners = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Загружает в память COM-объект rwescan32 и либо находит в нем доступную сессию, либо создаёт новую.
        /// Для каждой сессии существует связанный с ней обработчик сообщений.
        /// </summary>
        /// <param name="license">Не используется.</param>
        /// <param name="app">Не используется.</param>
        /// <param name="closeexisting">Если задано закрыть найденную старую сессию.</param>
        /// <param name="locale">Не используется.</param>
        /// <param name="timeout">Не используется.</param>
        /// <param name="customize">Не используется.</param>
        /// <param name="warnDisableOption">
        /// Отключает сообщения об ошибках.
        /// 0: Не отключать никакие сообщения. Это значение по умолчанию.
        /// 1: Отключает сообщения об ошибках, возникающих при вызове методов.
        /// 2: Отключает сообщения, возникающие при срабатывании триггеров устройства.
        /// </param>
        /// <returns>Информация о статусе выполнения функции и, при правильно заданных параметрах, id сессии.</returns>
        public Result AuthCreateSession(string license, string app, string closeexisting, string locale, string timeout, string customize, string warnDisableOption)
        {
            // The SID comes from the caller's authenticated identity. Without one, the caller is
            // asked to authenticate and gets an empty Result with status 0.
            lock (_sessionSync)
            {
                var userSid = AuthenticationManager.GetUserSID();
                var result = new Result();
                if (String.IsNullOrEmpty(userSid))
                {
                    AuthenticationManager.RequestToAuthenticate("/scanservice/v2/auth/createsession");
                }
                else
                {
                    result = CreateSessionInternal(license, app, closeexisting, locale, timeout, customize, warnDisableOption, AuthenticationManager.GetUserSID());
                }
                return result;
            }
        }

        /// <summary>
        /// Загружает в память COM-объект rwescan32 и либо находит в нем доступную сессию, либо создаёт новую.
        /// Для каждой сессии существует связанный с ней обработчик сообщений.
        /// </summary>
        /// <param name="license">Не используется.</param>
        /// <param name="app">Не используется.</param>
        /// <param name="closeexisting">Если задано закрыть найденную старую сессию.</param>
        /// <param name="locale">Не используется.</param>
        /// <param name="timeout">Не используется.</param>
        /// <param name="customize">Не используется.</param>
        /// <param name="warnDisableOption">
        /// Отключает сообщения об ошибках.
        /// 0: Не отключать никакие сообщения. Это значение по умолчанию.
        /// 1: Отключает сообщения об ошибках, возникающих при вызове методов.
        /// 2: Отключает сообщения, возникающие при срабатывании триггеров устройства.
        /// </param>
        /// <returns>Информация о статусе выполнения функции и, при правильно заданных параметрах, id сессии.</returns>
        public Result CreateSession(string license, string app, string closeexisting, string locale, string timeout, string customize, string warnDisableOption)
        {
            //запретить создание сессии с разными SID до отказа со стороны подключенных юзеров
            lock (_sessionSync)
            {
                return InvokeWebToolkit(() =>
                {
                    var result = new Result();
                    // When authentication is required, the SID is taken from Basic credentials.
                    // Otherwise the host is launched with a null SID.
                    if (AuthenticationManager.AuthenticationRequired())
                    {
                        var userSID = AuthenticationManager.GetUserSidFromBasicAuthentication();
                        if (String.IsNullOrEmpty(userSID))
                        {
                            AuthenticationManager.RequestToAuthenticate("/scanservice/v2/auth/createsession");
                        }
                        else
                        {
                            result = CreateSessionInternal(license, app, closeexisting, locale, timeout, customize, warnDisableOption, userSID);
                        }
                    }
                    else
                    {
                        result = CreateSessionInternal(license, app, closeexisting, locale, timeout, customize, warnDisableOption, null);
                    }

                    return result;
                });
            }
        }

        /// <summary>
        /// Завершает COM-сессию.
        /// </summary>
        /// <param name="sessionID">id COM-сессии.</param>
        /// <returns>Информация о статусе выполнения функции.</returns>
        public Result EndSession(string sessionID)
        {
            //запретить создание сессии с разными SID до отказа со стороны подключенных юзеров
            lock (_sessionSync)
            {
                Func<Result> action = () =>
                {
                    // Order matters. The async token is cleared before ending, and reservations
                    // are released only if the end succeeds. Only after that is the user's host
                    // checked for disposal and relaunched.
                    var userSid = WebToolkitManager.Instance.DisposeHostIfInvalidState(sessionID);
                    WebToolkitManager.Instance.UpdateTokenOfAsyncOperation(sessionID, String.Empty);
                    var result = WebToolkitManager.Instance.GetWebToolkit(sessionID).EndSession(sessionID);
                    removeScannerFromBusyList(result, sessionID);

                    // A host that was not disposed for an invalid state may still be disposed for
                    // too many sessions. Either disposal returns the user's SID, which triggers a
                    // relaunch under the same test mode.
                    if (String.IsNullOrEmpty(userSid))
                    {
                        userSid = WebToolkitManager.Instance.DisposeHostIfSessionNumberExceeded(sessionID);
                    }
                    if (!String.IsNullOrEmpty(userSid))
                    {
                        //relaunch of user's host if it has been disabled
                        Program.WebScanServiceTracer.TraceInformation("Relaunching host for user with SID {0}", userSid);
                        var host = (WindowsScanService._ServiceHost)OperationContext.Current.Host;
                        WebToolkitManager.Instance.LaunchHost(host.TestMode, userSid);
                    }
                    return result;
                };

                return InvokeWebToolkit(action);
            }
        }

        /// <summary>
        /// Получает информацию о статусе асинхронных операций и о ходе их выполнения. Используется для функций:
        /// LoadScannerAsync, ScanAsync
        /// </summary>
        /// <param name="session">id сессии. Если указан, то вызов распространяется на все async операции этой сессии.</param>
        /// <param name="tokenID">id операции. Если указан, то вызов распространяется на async операцию с этим id.</param>
        /// <returns>Статус выполнения функций. Для LoadScannerAsync позволяет узнать о состоянии считывания скана.
        /// Для ScanAsync позволяет получить id задания сканирования после выполнения этой функции.</returns>
        public StatusResult GetStatus(string session, string tokenID)
        {
            // Both the empty pair and the literal string "null" for both ids are answered locally
            // with Undefined, so the toolkit is never asked.
            if ((String.IsNullOrEmpty(session) && String.IsNullOrEmpty(tokenID)) ||
                (session == "null" && tokenID == "null"))
            {
                return new StatusResult
                {
                    StatusCode = TaskStatus.Undefined
                };
            }

            // The busy list is kept in step here because async LoadScanner and scanner list
            // results only arrive through status polling.
            Func<StatusResult> action = () =>
                                        {
                                            var statusResult = WebToolkitManager.Instance.GetWebToolkit(session).GetStatus(session, tokenID);
                                            if (statusResult is LoadScannerResult)
                                            {
                                                addScannerToBusyList(statusResult as LoadScannerResult);
                                            }
                                            else if (statusResult is ScannerListResult)
                                            {
                                                filterBusyScanners(statusResult as ScannerListResult);
                                            }
                                            else if (statusResult is ScannerListV2Result)
                                            {
                                                filterBusyScanners(statusResult as ScannerListV2Result);
                                            }
                                            return statusResult;
                                        };


            var res = InvokeWebToolkit(action);
            // On failure the reply echoes the ids that were asked for and forces Undefined, so the
            // client is never left with a stale task state from the error result.
            if (res.Status != 0)
            {
                res.SessionID = session;
                res.TokenID = tokenID;
                res.StatusCode = TaskStatus.Undefined;
            }

            return res;
        }

        /// <summary>
        /// Выполняет чтение и распознавание штрих-кода. Все параметры, переданные в операцию LoadScanner, переопределяют заданные по умолчанию.
        /// </summary>
        /// <param name="sessionID">id сессии.</param>
        /// <param name="loadScannerOption">Настройки параметров сканера.</param>
        /// <returns></returns>
        public LoadScannerResult LoadScanner(string sessionID, string loadScannerOption)
        {
            Func<LoadScannerResult> action = () =>
                                             {
                                                 return WebToolkitManager.Instance.GetWebToolkit(sessionID).LoadScanner(sessionID,
                                                                                                                        (LoadScannerOption) Enum.Parse(
                                                                                                                            typeof(LoadScannerOption),
                                                                                                                            loadScannerOption,
                                                                                                                            true));
                                             };

            return InvokeWebToolkit(action);
        }

        /// <summary>
        /// Выполняет чтение и распознавание штрих-кода. Все параметры, переданные в операцию LoadScannerByName, переопределяют заданные по умолчанию.
        /// </summary>
        /// <param name="sessionID">id сессии.</param>
        /// <param name="scannerName">Имя сканера (device_id), которое будет использовано для считывания штрих-кода.</param>
        /// <returns></returns>
        public LoadScannerResult LoadScannerByName(string sessionID, string scannerName)
        {
            Func<LoadScannerResult> action = () =>
            {
                return WebToolkitManager.Instance.GetWebToolkit(sessionID).LoadScannerByName(sessionID, scannerName);
            };

            return InvokeWebToolkit(action);
        }

        /// <summary>
        /// Получает списки подключенных и недоступных сканеров.
        /// </summary>
        /// <param name="sessionID">id сессии.</param>
        /// <returns>Списки подключенных и недоступных сканеров.</returns>
        public ScannerListBaseResult GetScannerList(string sessionID)
        {
            // The API version comes from the last segment of the endpoint address. Only "v2" gets
            // the richer V2 scanner list.
            if (OperationContext.Current.EndpointDispatcher.EndpointAddress.Uri.Segments.Last() == "v2")
            {
                Func<ScannerListV2Result> action = () =>
                                                   {
                                                       return WebToolkitManager.Instance.GetWebToolkit(sessionID).GetScannerListV2(sessionID);
                                                   };

                return InvokeWebToolkit(action);
            }
            Func<ScannerListResult> actionV1 = () =>
                                               {
                                                   return WebToolkitManager.Instance.GetWebToolkit(sessionID).GetScannerList(sessionID);
                                               };

            return InvokeWebToolkit(actionV1);
        }

        /// <summary>
        /// Закрывает загруженный драйвер.
        /// </summary>
        /// <param name="sessionID">id сессии.</param>
        /// <returns></returns>
        public Result UnloadScanner(string sessionID)
        {
            Func<Result> action = () =>
                                  {
                                      var result = WebToolkitManager.Instance.GetWebToolkit(sessionID).UnloadScanner(sessionID);
                                      removeScannerFromBusyList(result, sessionID);
                                      return result;
                                  };

            return InvokeWebToolkit(action);
        }

        /// <summary>
        /// Отображает UI текущего драйвера для сканера.
        /// </summary>
        /// <param name="sessionID">id сессии.</param>
        /// <returns>Статус выполнения функции.</returns>
        public StatusResult ShowScannerUI(string sessionID)
        {
            Func<StatusResult> action = () =>
                                        {
                                            return WebToolkitManager.Instance.GetWebToolkit(sessionID).ShowScannerUI(sessionID);
                                        };

            return InvokeWebToolkit(action);
        }

        /// <summary>
        /// The session id is the text before the first underscore of a job id. A job id with no
        /// underscore gives the whole id back.
        /// </summary>
        private string GetSessionIDFromJobID(string jobID)
        {
            return jobID.Split('_')[0];
        }

        /// <summary>
        /// Прерывает выполнение асинхронной задачи сканирования.
        /// </summary>
        /// <param name="scanJobID">id задания.</param>
        /// <returns></returns>
        public ScanResult StopScanning(string scanJobID)
        {
            Func<ScanResult> action = () =>
                                      {
                                          return WebToolkitManager.Instance.GetWebToolkit(GetSessionIDFromJobID(scanJobID)).StopScanning(scanJobID);
                                      };

            return InvokeWebToolkit(action);
        }

        /// <summary>
        /// Удаляет задание на сканирование. Необходимо вызывать после операции получения изображения (GetImageByID,GetImageID)
        /// </summary>
        /// <param name="scanJobID">id задания.</param>
        /// <returns></returns>
        public Result EndScanJob(string scanJobID)
        {
            Func<Result> action = () =>
                                  {
                                      return WebToolkitManager.Instance.GetWebToolkit(GetSessionIDFromJobID(scanJobID)).EndScanJob(scanJobID);
                                  };

            return InvokeWebToolkit(action);
        }

        /// <summary>
        /// Получает информацию об изображении в задании.
        /// </summary>
        /// <param name="scanjob">id задания.</param>
        /// <param name="imagenumber">Порядковый номер сканируемого листа.</param>
        /// <param name="converttobinary">Конвертирует файл в bitonal 1bpp.</param>
        /// <param name="filetype">Тип файла, все типы представлены в FileType.</param>
        /// <param name="imagecompression">
        /// Формат компрессии. Формат компрессии изображений компрессированного файла в этой операции
        /// не может быть задан независимо от формата файла.
        /// </param>
        /// <param name="imagerotation">Вращение изображения.</param>
        /// <param name="brightness">
        /// Яркость. Задается как целое положительное число в интервале [0, 100] или отрицательное целое в интервале [-100,
        /// 0].
        /// 0 принимается по умолчанию.
        /// </param>
        /// <param name="contrast">
        /// Контраст. Задается как целое положительное число в интервале [0, 100].
        /// 0, которое принимается по умолчанию.
        /// </param>
        /// <param name="width">
        /// Ширина новой картинки. Если задано значение width = 0, имеет смысл выровнять height с помощью
        /// width, сохранив пропорции оригинального изображения. Если задано значение height = 0, имеет смысл выровнять
        /// width с помощью height, сохранив пропорции оригинального изображения.
        /// </param>
        /// <param name="height">
        /// Высота новой картинки. Если задано значение width = 0, имеет смысл выровнять height с помощью
        /// width, сохранив пропорции оригинального изображения. Если задано значение height = 0, имеет смысл выровнять
        /// width с помощью height, сохранив пропорции оригинального изображения.
        /// </param>
        /// <returns></returns>
        public FiltersResult GetImageID(string scanjob, string imagenumber, string converttobinary, string filetype, string imagecompression, string imagerotation, string brightness, string contrast, string width,
                                        string height)
        {
            Func<FiltersResult> action = () =>
                                         {
                                             return
                                                 WebToolkitManager.Instance.GetWebToolkit(GetSessionIDFromJobID(scanjob)).GetImageID(scanjob, Convert.ToInt32(imagenumber),
                                                                                          CheckParam(converttobinary, Convert.ToBoolean, false),
                                                                                          CheckParam(filetype, v => (FileType) Enum.Parse(typeof(FileType), v), default(FileType)),
                                                                                          CheckParam(imagecompression, v => (ImageCompression) Enum.Parse(typeof(ImageCompression), v), default(ImageCompression)),
                                                                                          CheckParam(imagerotation, v => (ImageRotation) Enum.Parse(typeof(ImageRotation), v), default(ImageRotation)),
                                                                                          CheckParam(brightness, Convert.ToInt32, 0),
                                                                                          CheckParam(contrast, Convert.ToInt32, 0), CheckParam(width, Convert.ToUInt32, 0u),
                                                                                          CheckParam(height, Convert.ToUInt32, 0u));
                                         };

            return InvokeWebToolkit(action);
        }

        /// <summary>
        /// Создает задание на сканирование.
        /// </summary>
        /// <param name="sessionID">id сессии.</param>
        /// <param name="numberOfPages">Количество страниц в задании.</param>
        /// <param name="fileType">
        /// Формат файла. Формат компрессии изображений компрессированного файла не может быть задан
        /// независимо от формата файла.
        /// </param>
        /// <param name="imageCompression">
        /// Формат компрессии. Формат компрессии изображений компрессированного файла не может быть
        /// задан независимо от формата файла.
        /// </param>
        /// <returns></returns>
        public ScanResult CreateScanJob(string sessionID, string numberOfPages, string fileType, string imageCompression)
        {
            Func<ScanResult> action = () =>
                                      {
                                          // Enum names here are matched case-insensitively, while
                                          // GetImageID and the image stream operations match them
                                          // case-sensitively.
                                          return WebToolkitManager.Instance.GetWebToolkit(sessionID).CreateScanJob(sessionID, Convert.ToInt32(numberOfPages), (FileType) Enum.Parse(typeof(FileType), fileType, true),
                                                                                     (ImageCompression) Enum.Parse(typeof(ImageCompression), imageCompression, true));
                                      };

            return InvokeWebToolkit(action);
        }

        /// <summary>
        /// Открывает файл импорта и возвращает информацию о нем.
        /// </summary>
        /// <param name="session">id сессии.</param>
        /// <param name="importData"><see cref="ImportData"/>. Информация о файле импорта.</param>
        /// <returns></returns>
        public ScanResult CreateImportJob(string session, ImportData importData)
        {
            Func<ScanResult> action = () =>
                                      {
                                          return WebToolkitManager.Instance.GetWebToolkit(session).CreateImportJob(session, importData);
                                      };

            return InvokeWebToolkit(action);
        }

        /// <summary>
        /// Получает заданное изображение в формате потока байтов.
        /// </summary>
        /// <param name="scanjob">id задания.</param>
        /// <param name="imagenumber">Порядковый номер сканируемого листа.</param>
        /// <param name="converttobinary">Конвертирует файл в bitonal 1bpp.</param>
        /// <param name="filetype">Тип файла, все типы представлены в FileType</param>
        /// <param name="imagecompression">
        /// Формат компрессии. Формат компрессии изображений компрессированного файла в этой операции
        /// не может быть задан независимо от формата файла.
        /// </param>
        /// <param name="imagerotation">Вращение изображения.</param>
        /// <param name="brightness">
        /// Яркость. Задается как целое положительное число в интервале [0, 100] или отрицательное целое в интервале [-100,
        /// 0].
        /// 0, которое принимается по умолчанию.
        /// </param>
        /// <param name="contrast">
        /// Контраст. Задается как целое положительное число в интервале [0, 100].
        /// 0, которое принимается по умолчанию.
        /// </param>
        /// <param name="width">
        /// Ширина новой картинки. Если задано значение width = 0, имеет смысл выровнять height с помощью
        /// width, сохранив пропорции оригинального изображения. Если задано значение height = 0, имеет смысл выровнять
        /// width с помощью height, сохранив пропорции оригинального изображения.
        /// </param>
        /// <param name="height">
        /// Высота новой картинки. Если задано значение width = 0, имеет смысл выровнять height с помощью
        /// width, сохранив пропорции оригинального изображения. Если задано значение height = 0, имеет смысл выровнять
        /// width с помощью height, сохранив пропорции оригинального изображения.
        /// </param>
        /// <returns></returns>
        public Stream GetImage(string scanjob, string imagenumber, string converttobinary, string filetype, string imagecompression, string imagerotation, string brightness, string contrast, string width,
                               string height)
        {
            Stream result = null;
            try
            {
                var imageStream = WebToolkitManager.Instance.GetWebToolkit(GetSessionIDFromJobID(scanjob)).GetImageStream(scanjob, Convert.ToInt32(imagenumber),
                                                                                    CheckParam(converttobinary, Convert.ToBoolean, false),
                                                                                    CheckParam(filetype, v => (FileType) Enum.Parse(typeof(FileType), v), default(FileType)),
                                                                                    CheckParam(imagecompression, v => (ImageCompression) Enum.Parse(typeof(ImageCompression), v), default(ImageCompression)),
                                                                                    CheckParam(imagerotation, v => (ImageRotation) Enum.Parse(typeof(ImageRotation), v), default(ImageRotation)),
                                                                                    CheckParam(brightness, Convert.ToInt32, 0),
                                                                                    CheckParam(contrast, Convert.ToInt32, 0), CheckParam(width, Convert.ToUInt32, 0u),
                                                                                    CheckParam(height, Convert.ToUInt32, 0u));

                result = imageStream.Stream;
                var fileType = imageStream.FileType;

                // The content type is set only after the stream is obtained. A file type with no
                // MIME mapping throws, and the request becomes a 500 with no body.
                WebOperationContext.Current.OutgoingResponse.ContentType = GetContentType(fileType);
            }
            catch (Exception ex)
            {
                UpdateResponse(ex);
            }

            return result;
        }

        public void GetImageContentType(string scanjob, string imagenumber, string converttobinary, string filetype, string imagecompression, string imagerotation, string brightness, string contrast, string width,
                               string height)
        {
            try
            {
                SetContentType(filetype, () =>
                                         {
                                             var imageStream = WebToolkitManager.Instance.GetWebToolkit(GetSessionIDFromJobID(scanjob)).GetImageStream(scanjob, Convert.ToInt32(imagenumber),
                                                                                    CheckParam(converttobinary, Convert.ToBoolean, false),
                                                                                    CheckParam(filetype, v => (FileType)Enum.Parse(typeof(FileType), v), default(FileType)),
                                                                                    CheckParam(imagecompression, v => (ImageCompression)Enum.Parse(typeof(ImageCompression), v), default(ImageCompression)),
                                                                                    CheckParam(imagerotation, v => (ImageRotation)Enum.Parse(typeof(ImageRotation), v), default(ImageRotation)),
                                                                                    CheckParam(brightness, Convert.ToInt32, 0),
                                                                                    CheckParam(contrast, Convert.ToInt32, 0), CheckParam(width, Convert.ToUInt32, 0u),
                                                                                    CheckParam(height, Convert.ToUInt32, 0u));

                                             // The image is fetched only to learn its type. The
                                             // stream is closed so the data it holds is released.
                                             imageStream.Stream.Close();
                                             return imageStream.FileType;
                                         });
            }
            catch (Exception ex)
            {
                Program.WebScanServiceTracer.TraceEvent(TraceEventType.Error, 0, "GetImageContentType scanjob={0}, imagenumber={1}, filetype={2} ===> exception: {3}", scanjob, imagenumber, filetype, ex.ToString());
            }
        }

        /// <summary>
        /// Получает исходный файл для импорта.
        /// </summary>
        /// <param name="session">id сессии.</param>
        /// <param name="job">id задания.</param>
        /// <returns></returns>
        public Stream GetImportedFile(string session, string job)
        {
            Stream result = null;
            try
            {
                var imageStream = WebToolkitManager.Instance.GetWebToolkit(session).GetImportedFileStream(session, job);

                result = imageStream.Stream;
                WebOperationContext.Current.OutgoingResponse.ContentType = imageStream.ContentType;
            }
            catch (Exception ex)
            {
                UpdateResponse(ex);
            }
            return result;
        }

        /// <summary>
        /// Получает заданное изображение в формате потока байтов.
        /// </summary>
        /// <param name="session">id сессии.</param>
        /// <param name="imageid">id изображения.</param>
        /// <returns></returns>
        public Stream GetImageByID(string session, string imageid)
        {
            return GetImageStreamInternal(session, imageid, null, null, null, null, string.Empty);
        }

        public void GetImageByIDContentType(string session, string imageid)
        {
            GetImageStreamInternalContentType(session, imageid, null, null, null, null);
        }

        public Stream GetImageByIDEx(string session, string job, string imageid, string fileType, string compression, string width, string height, string annotations)
        {
            return GetImageStreamInternal(session, imageid, fileType, compression, width, height, WholeQueryValue("annotations"));
        }

        public void GetImageByIDExContentType(string session, string job, string imageid, string fileType, string compression, string width, string height)
        {
            GetImageStreamInternalContentType(session, imageid, fileType, compression, width, height);
        }


        /// <summary>
        /// Получает ID_LIST из списка ID-шников.
        /// </summary>
        /// <param name="session">id сессии.</param>
        /// <param name="idList">список ID-шников представлений страниц для объединения.</param>
        /// <param name="filetype">Тип файла мультированного представления.</param>
        /// <returns></returns>
        public MultipageIDResult GetMultipageID(string session, string idList, string filetype)
        {
            Func<MultipageIDResult> action = () =>
                                             {
                                                 // A comma-separated id list is passed on as separate
                                                 // ids, empty entries included.
                                                 var idListSplitted = idList.Split(',');

                                                 return WebToolkitManager.Instance.GetWebToolkit(session).GetMultipageID(session, idListSplitted, (FileType) Enum.Parse(typeof(FileType), filetype));
                                             };

            return InvokeWebToolkit(action);
        }

        /// <summary>
        /// Получает заданное изображение в формате потока байтов, применяя к картинке фильтры.
        /// </summary>
        /// <param name="session">id сессии.</param>
        /// <param name="imageid">id изображения</param>
        /// <param name="multiPartBoundary">Многофакторная разделительная граница потока.</param>
        /// <returns></returns>
        public Stream GetMultipartFormData(string session, string imageid, string multiPartBoundary)
        {
            Stream ret = null;
            try
            {
                ret = WebToolkitManager.Instance.GetWebToolkit(session).GetMultipartFormData(session, imageid, multiPartBoundary);
            }
            catch (Exception ex)
            {
                UpdateResponse(ex);
            }
            return ret;
        }

        /// <summary>
        /// Проверяет доступно ли обновление для ActiveX.
        /// </summary>
        /// <param name="session">id сессии.</param>
        /// <param name="settings"><see cref="UpdateSettings"/>.</param>
        /// <returns></returns>
        public CheckUpdateResult CheckUpdate(string session, UpdateSettings settings)
        {
            Func<CheckUpdateResult> action = () =>
                                             { return WebToolkitManager.Instance.GetWebToolkit(session).CheckUpdate(session, settings); };

            return InvokeWebToolkit(action);
        }

        /// <summary>
        /// Проверяет файлы обновления.
        /// </summary>
        /// <param name="session">id сессии.</param>
        /// <param name="settings"><see cref="UpdateSettings"/>.</param>
        /// <returns></returns>
        public PrepareUpdateResult PrepareUpdate(string session, UpdateSettings settings)
        {
            Func<PrepareUpdateResult> action = () =>
                                               {
                                                   return WebToolkitManager.Instance.GetWebToolkit(session).PrepareUpdate(session, settings);
                                               };

            return InvokeWebToolkit(action);
        }

        /// <summary>
        /// Производит обновление ActiveX.
        /// </summary>
        /// <param name="session">id сессии.</param>
        /// <param name="settings"><see cref="StartUpdateSettings"/>.</param>
        /// <returns></returns>
        public Result StartUpdate(string session, StartUpdateSettings settings)
        {
            Func<Result> action = () =>
                                  {
                                      return WebToolkitManager.Instance.GetWebToolkit(session).StartUpdate(session, settings);
                                  };

            return InvokeWebToolkit(action);
        }

        /// <summary>
        /// Получает текущие установленные значения для EXIF тега.
        /// </summary>
        /// <param name="session">id сессии.</param>
        /// <param name="tagid">id EXIF тега.</param>
        /// <param name="index">Индекс требуемого значения в сериализуемом представлении значений.</param>
        /// <returns>В зависимости от типа EXIF тега, значение будет помещено в value/numerator/denominator.</returns>
        public TagResult GetTag(string session, string tagid, string index)
        {
            Func<TagResult> action = () =>
                                     {
                                         return WebToolkitManager.Instance.GetWebToolkit(session).GetTag(session, Convert.ToInt32(tagid), Convert.ToInt32(index));
                                     };

            return InvokeWebToolkit(action);
        }

        /// <summary>
        /// Записывает строковое значение в EXIF поле по tagid.
        /// </summary>
        /// <param name="session">id сессии.</param>
        /// <param name="tagID">id EXIF тега.</param>
        /// <param name="value">Строковое значение.</param>
        /// <returns></returns>
        public Result SetTagStringValue(string session, string tagID, string value)
        {
            Func<Result> action = () => { return WebToolkitManager.Instance.GetWebToolkit(session).SetTagStringValue(session, Convert.ToInt32(tagID), value); };

            return InvokeWebToolkit(action);
        }

        /// <summary>
        /// Записывает числовое значение в EXIF поле по tagid.
        /// </summary>
        /// <param name="session">id сессии.</param>
        /// <param name="tagID">id EXIF тега.</param>
        /// <param name="value">Числовое значение.</param>
        /// <param name="index">Индекс для тегов со множественными значениями.</param>
        /// <returns></returns>
        public Result SetTagIntegerValue(string session, string tagID, string value, string index)
        {
            Func<Result> action = () =>
                                  {
                                      return WebToolkitManager.Instance.GetWebToolkit(session).SetTagIntegerValue(session, Convert.ToInt32(tagID), Convert.ToInt32(value), Convert.ToInt32(index));
                                  };

            return InvokeWebToolkit(action);
        }

        /// <summary>
        /// Записывает рациональное значение в EXIF поле по tagid.
        /// </summary>
        /// <param name="session">id сессии.</param>
        /// <param name="tagID">id EXIF тега.</param>
        /// <param name="numerator">Числитель.</param>
        /// <param name="denominator">Знаменатель.</param>
        /// <param name="index">Индекс для тегов со множественными значениями.</param>
        /// <returns></returns>
        public Result SetTagRationalValue(string session, string tagID, string numerator, string denominator, string index)
        {
            Func<Result> action = () =>
                                  {
                                      return WebToolkitManager.Instance.GetWebToolkit(session).SetTagRationalValue(session, Convert.ToInt32(tagID), Convert.ToInt32(numerator), Convert.ToInt32(denominator),
                                                                                    Convert.ToInt32(index));
                                  };

            return InvokeWebToolkit(action);
        }

        /// <summary>
        /// Получает настройки текущего устройства в двоичной кодировке.
        /// </summary>
        /// <param name="session">id сессии.</param>
        /// <returns>Настройки текущего устройства в двоичной кодировке.</returns>
        public SettingStringResult GetScannerSettings(string session)
        {
            Func<SettingStringResult> action = () =>
                                               {
                                                   return WebToolkitManager.Instance.GetWebToolkit(session).GetScannerSettings(session);
                                               };

            return InvokeWebToolkit(action);
        }

        /// <summary>
        /// Устанавливает настройки текущего устройства используя двоичный формат закодированных настроек.
        /// </summary>
        /// <param name="session">id сессии.</param>
        /// <param name="option">Параметры файла настроек.</param>
        /// <param name="settings">Настройки устройства в двоичной кодировке.</param>
        /// <returns></returns>
        public Result SetScannerSettings(string session, string option, string settings)
        {
            Func<Result> action = () =>
                                  {
                                      return WebToolkitManager.Instance.GetWebToolkit(session).SetScannerSettings(session, (SetScannerSettingsOption) Enum.Parse(typeof(SetScannerSettingsOption), option, true),
                                                                                    WholeQueryValue("settings"));
                                  };

            return InvokeWebToolkit(action);
        }

        public ImageStringResult GetImageDataString(string session, string imageid, string offset, string size, string encoding)
        {
            Func<ImageStringResult> action = () =>
                                             {
                                                 return
                                                     WebToolkitManager.Instance.GetWebToolkit(session).GetImageDataString(session, imageid, Convert.ToInt32(offset), Convert.ToInt32(size),
                                                                                  (DataEncoding) Enum.Parse(typeof(DataEncoding), encoding));
                                             };

            return InvokeWebToolkit(action);
        }

        public void GetImportedFileContentType(string session, string job)
        {
            try
            {
                var userAgent = WebOperationContext.Current.IncomingRequest.Headers["User-Agent"];
                // The content type is answered only for "contype" User-Agent probes. Other callers
                // get an empty reply.
                if (!String.IsNullOrEmpty(userAgent) && userAgent.Equals("contype", StringComparison.InvariantCultureIgnoreCase))
                {
                    WebOperationContext.Current.OutgoingResponse.ContentType = WebToolkitManager.Instance.GetWebToolkit(session).GetImportedFileContentType(session, job);
                }
            }
            catch (Exception ex)
            {
                Program.WebScanServiceTracer.TraceEvent(TraceEventType.Error, 0, "GetImportedFileContentType session={0}, job={1} ===> exception: {2}", session, job, ex.ToString());
            }
        }

        public Message CorsOptionsRequest(Message inputMessage)
        {
            // Empty reply for CORS preflight. Any headers are left to whatever handles the
            // response property.
            var replyMessage = Message.CreateMessage(MessageVersion.None, null);
            replyMessage.Properties.Add(HttpResponseMessageProperty.Name, new HttpResponseMessageProperty());

            return replyMessage;
        }

        /// <summary>
        /// Выполняет указанные обработки изображения страницы, сохраняет результат и возвращает информацию об итоговом изображении.
        /// </summary>
        /// <param name="session">Id сессии.</param>
        /// <param name="job">Id задания.</param>
        /// <param name="imagenumber">Номер листа.</param>
        /// <param name="filters">Настройки обработок изображения.</param>
        /// <returns>Информация об итоговом изображении.</returns>
        public FiltersResult ProcessPage(string session, string job, string imagenumber, FilterSettings filters)
        {
            Func<FiltersResult> action = () =>
                                         {
                                             return WebToolkitManager.Instance.GetWebToolkit(session).ProcessPage(session, job, imagenumber, filters);
                                         };

            return InvokeWebToolkit(action);
        }

        /// <summary>
        /// Выполняет операцию клонирования изображения, сохраняет результат и возвращает информацию об итоговом изображении.
        /// </summary>
        /// <param name="session">Id сессии.</param>
        /// <param name="settings">Настройки параметров клонирования.</param>
        /// <returns>Информация об итоговом изображении.</returns>
        public CloneImageResult CloneImage(string session, CloneSettings settings)
        {
            Func<CloneImageResult> action = () =>
                                            {
                                                return WebToolkitManager.Instance.GetWebToolkit(session).CloneImage(session, settings);
                                            };

            return InvokeWebToolkit(action);
        }

        /// <summary>
        /// Получает текущие настройки фильтров для пользовательского интерфейса.
        /// </summary>
        /// <param name="session">Id сессии.</param>
        /// <returns>Информация о текущих настройках фильтров.</returns>
        public FiltersConfigurationResult GetFiltersConfiguration(string session)
        {
            Func<FiltersConfigurationResult> action = () =>
                                                      {
                                                          return WebToolkitManager.Instance.GetWebToolkit(session).GetFiltersConfiguration(session);
                                                      };

            return InvokeWebToolkit(action);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// The whole value of a query parameter of the current request: Mono's UriTemplate cuts a bound query value at its
        /// first '=', and scanner settings and annotation modes hold '='.
        /// </summary>
        private static string WholeQueryValue(string name)
        {
            return HttpUtility.ParseQueryString(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri.Query)[name];
        }

        private Stream GetImageStreamInternal(string session, string imageid, string filetype, string compression, string width, string height, string annotations)
        {
            Stream ret = null;
            try
            {
                var image = WebToolkitManager.Instance.GetWebToolkit(session).GetImageStreamByID(session, imageid,
                                                                  CheckParam(filetype, v => (FileType)Enum.Parse(typeof(FileType), v), default(FileType)),
                                                                  CheckParam(compression, v => (ImageCompression)Enum.Parse(typeof(ImageCompression), v), default(ImageCompression)),
                                                                  CheckParam(width, Convert.ToUInt32, 0u),
                                                                  CheckParam(height, Convert.ToUInt32, 0u),
                                                                  CheckParam(annotations, v => {return v;}, ""));

                ret = image.Stream;

                WebOperationContext.Current.OutgoingResponse.ContentType = GetContentType(image.FileType);
            }
            catch (Exception ex)
            {
                UpdateResponse(ex);
            }

            return ret;
        }

        private void GetImageStreamInternalContentType(string session, string imageid, string filetype, string compression, string width, string height)
        {
            try
            {
                SetContentType(filetype, () =>
                                             {
                                                 var image = WebToolkitManager.Instance.GetWebToolkit(session).GetImageStreamByID(session, imageid,
                                                                CheckParam(filetype, v => (FileType)Enum.Parse(typeof(FileType), v), default(FileType)),
                                                                CheckParam(compression, v => (ImageCompression)Enum.Parse(typeof(ImageCompression), v), default(ImageCompression)),
                                                                CheckParam(width, Convert.ToUInt32, 0u),
                                                                CheckParam(height, Convert.ToUInt32, 0u),
                                                                string.Empty);

                                                 image.Stream.Close();
                                                 return image.FileType;
                                             });
            }
            catch (Exception ex)
            {
                Program.WebScanServiceTracer.TraceEvent(TraceEventType.Error, 0, "GetImageStreamInternalContentType session={0}, imageid={1}, filetype={2} ===> exception: {3}", session, imageid, filetype, ex.ToString());
            }
        }

        /// <summary>
        /// Both the full exception and the message are traced, and the Result is created with its
        /// parameterless constructor.
        /// </summary>
        private T GetErrorResult<T>(int error, string message, Exception e) where T : Result, new()
        {
            var result = new T();

            Program.WebScanServiceTracer.TraceEvent(TraceEventType.Error, (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent, e.ToString());
            Program.WebScanServiceTracer.TraceEvent(TraceEventType.Error, (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent, message);
            result.Status = error;
            result.StatusMessage = message;

            return result;
        }

        private void SaveTokenOfAsyncOperation(StatusResult res)
        {
            if (res != null)
            {
                WebToolkitManager.Instance.UpdateTokenOfAsyncOperation(res.SessionID, res.TokenID);
            }
        }

        /// <summary>
        /// Every JSON operation goes through this wrapper, so an exception never reaches WCF as a
        /// fault. A remote call failure becomes status -25, an ISISWebException keeps its own code
        /// and message, and anything else becomes -1 with an empty message. On success, any
        /// StatusResult token is stored as the session's current async operation.
        /// </summary>
        private T InvokeWebToolkit<T>(Func<T> method) where T : Result, new()
        {
            var result = default(T);

            try
            {
                result = method();

                SaveTokenOfAsyncOperation(result as StatusResult);
            }
            catch (Renrilio.InputAccel.RemoteAccess.RemoteCallFailedException re)
            {
                result = GetErrorResult<T>((int)ISISWebErrorCode.WebToolkitCrash, ISISWebException.GetErrorDescription(ISISWebErrorCode.WebToolkitCrash), re);
            }
            catch (ISISWebException isisWeb)
            {
                result = GetErrorResult<T>((int) isisWeb.ErrorCode, isisWeb.Message, isisWeb);
            }
            catch (Exception e)
            {
                Program.WebScanServiceTracer.TraceEvent(TraceEventType.Error, (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent, e.Message);
                result = GetErrorResult<T>((int)ISISWebErrorCode.UnknownError, "", e); 
            }

            return result;
        }

        /// <summary>
        /// Only these five file types have a MIME type. Any other type throws.
        /// </summary>
        private string GetContentType(FileType fileType)
        {
            string ret;
            switch (fileType)
            {
                case FileType.Jpeg:
                    ret = "image/jpeg";
                    break;
                case FileType.Png:
                    ret = "image/png";
                    break;
                case FileType.Tiff:
                    ret = "image/tiff";
                    break;
                case FileType.Pdf:
                    ret = "application/pdf";
                    break;
                case FileType.Jpeg2000:
                    ret = "image/jp2";
                    break;
                default:
                    // Callers catch this and answer with HTTP 500, or only trace it in the
                    // content-type operations.
                    throw new Exception("Unsupported file type.");
            }

            return ret;
        }

        private Result CreateSessionInternal(string license, string app, string closeexisting, string locale, string timeout, string customize, string warnDisableOption, string userSid)
        {
            Program.WebScanServiceTracer.TraceInformation("CreateSession license={0}, app={1}, closeexisting={2}, locale={3}, timeout={4}, customize={5}, " +
                "warndisableoption={6}", license, app, closeexisting, locale, timeout, customize, warnDisableOption);

            Func<Result> action = () =>
            {
                var warnOption = String.IsNullOrEmpty(warnDisableOption) ? default(WarnOption) : (WarnOption)Enum.Parse(typeof(WarnOption), warnDisableOption);
                // Enum.Parse accepts any numeric string, even one outside the defined names, so
                // the range 0 to 3 is checked explicitly.
                if ((int)warnOption < 0 || (int)warnOption > 3)
                {
                    throw new ArgumentException("Invalid argument warnDisableOption");
                }

                var host = (WindowsScanService._ServiceHost)OperationContext.Current.Host;
                var closeExisting = Convert.ToBoolean(closeexisting);
                var connInfo = WebToolkitManager.Instance.LaunchHost(host.TestMode, userSid);
                // Closing an existing session drops its reservation before the toolkit replaces
                // it, so a scanner never stays reserved by a dead session.
                if (closeExisting && !string.IsNullOrEmpty(connInfo.Session))
                {
                    removeSessionAssociatedScannerFromBusyList(connInfo.Session);
                }
                // Convert.ToUInt32 of a null timeout gives 0, while a non-numeric value throws and
                // is turned into an error Result.
                var result = connInfo.Connection.CreateSession(license, app, closeExisting, locale, Convert.ToUInt32(timeout), customize, warnOption, AuthenticationManager.CheckIfRemoteRequest());

                // The host's current session changes only when a new id comes back, so a failed
                // create leaves the previous session recorded.
                if (!string.IsNullOrEmpty(result.SessionID))
                {
                    connInfo.Session = result.SessionID;
                }
                Program.WebScanServiceTracer.TraceInformation("CreateSession session: {0}", result.SessionID);
                return result;
            };

            return InvokeWebToolkit(action);
        }

        /// <summary>
        /// Does work only when the User-Agent is "contype". An explicit file type is used directly.
        /// Only when it is missing, or parses to the default value, is the image fetched just to
        /// learn its type, and that stream is closed at once.
        /// </summary>
        void SetContentType(string filetype, Func<FileType> func)
        {
            var userAgent = WebOperationContext.Current.IncomingRequest.Headers["User-Agent"];
            if (!String.IsNullOrEmpty(userAgent) && userAgent.Equals("contype", StringComparison.InvariantCultureIgnoreCase))
            {
                var type = CheckParam(filetype, v => (FileType)Enum.Parse(typeof(FileType), v), default(FileType));

                if (type == default(FileType))
                {
                    type = func();
                }
                WebOperationContext.Current.OutgoingResponse.ContentType = GetContentType(type);
            }
        }

        /// <summary>
        /// Stream operations cannot return a Result, so errors are given back as HTTP 500, with the
        /// exception message as the status description.
        /// </summary>
        void UpdateResponse(Exception e)
        {
            Program.WebScanServiceTracer.TraceEvent(TraceEventType.Error, (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent, e.ToString());
            WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
            WebOperationContext.Current.OutgoingResponse.StatusDescription = e.Message;
        }

        /// <summary>
        /// A null or empty parameter gives the default without calling the parser. A non-empty
        /// value that does not parse throws, and each caller turns that into its own error reply.
        /// </summary>
        private T CheckParam<T>(string source, Func<string, T> parser, T defaultValue)
        {
            if (!String.IsNullOrEmpty(source))
            {
                return parser(source);
            }
            return defaultValue;
        }

        /// <summary>
        /// A scanner is reserved only after a remote LoadScanner async operation reports Complete
        /// with status 0. Pending or failed loads reserve nothing.
        /// </summary>
        private void addScannerToBusyList(LoadScannerResult loadScannerResult)
        {
            // Remote requests only. The dictionary is written through TryAdd or the indexer, so a
            // concurrent add for the same session leaves the last model written.
            if (AuthenticationManager.CheckIfRemoteRequest() && loadScannerResult.StatusCode == TaskStatus.Completed && loadScannerResult.Status == 0)
            {
                if (!_busyScanners.ContainsKey(loadScannerResult.SessionID))
                {
                    _busyScanners.TryAdd(loadScannerResult.SessionID, loadScannerResult.ScannerModel);
                }
                else
                {
                    _busyScanners[loadScannerResult.SessionID] = loadScannerResult.ScannerModel;
                }
                Program.WebScanServiceTracer.TraceInformation("Scanner {0} has been reserved within {1} session", loadScannerResult.ScannerModel, loadScannerResult.SessionID);
            }
        }

        /// <summary>
        /// The session id is checked for null because the dictionary would throw
        /// ArgumentNullException on a null key. A failed unload or end keeps the reservation.
        /// </summary>
        private void removeScannerFromBusyList(Result unloadScannerOrEndSessionResult, string unloadScannerOrEndSessionID)
        {
            if (AuthenticationManager.CheckIfRemoteRequest() && unloadScannerOrEndSessionResult.Status == 0 && unloadScannerOrEndSessionID != null)
            {
                removeSessionAssociatedScannerFromBusyList(unloadScannerOrEndSessionID);
            }
        }

        private void removeSessionAssociatedScannerFromBusyList(string sessionID)
        {
            string deletedScannerValue = String.Empty;
            // The release is traced only when the session actually held a scanner.
            if (_busyScanners.TryRemove(sessionID, out deletedScannerValue))
            {
                Program.WebScanServiceTracer.TraceInformation("Scanner {0} has been released within {1} session", deletedScannerValue, sessionID);
            }
        }


        /// <summary>
        /// Scanners reserved by other sessions are hidden from a remote caller, while the caller's
        /// own reserved scanner stays visible. The session's entry is looked up once for each
        /// scanner, and a session with no entry gets null, which matches no scanner name.
        /// </summary>
        private void filterBusyScanners(ScannerListV2Result scannerListResult)
        {
            if (AuthenticationManager.CheckIfRemoteRequest() && scannerListResult.StatusCode == TaskStatus.Completed && scannerListResult.Status == 0)
            {
                scannerListResult.Scanners = scannerListResult.Scanners
                                           .Where(scanner => {
                                               string scannerName=String.Empty;
                               _busyScanners.TryGetValue(scannerListResult.SessionID, out scannerName);
                               return !_busyScanners.Values.Contains(scanner.ScannerName) || scannerName == scanner.ScannerName; })
                                           .ToArray();
            }
        }

        /// <summary>
        /// Version 1 lists have no per-session exception, so any reserved scanner is removed from
        /// both lists, even one reserved by the calling session.
        /// </summary>
        private void filterBusyScanners(ScannerListResult scannerListResult)
        {
            if (AuthenticationManager.CheckIfRemoteRequest() && scannerListResult.StatusCode == TaskStatus.Completed && scannerListResult.Status == 0)
            {
                scannerListResult.ConnectedDevices = scannerListResult.ConnectedDevices
                                                                      .Where(scanner => !_busyScanners.Values.Contains(scanner))
                                                                      .ToArray();
            
                scannerListResult.UndetectedDevices = scannerListResult.UndetectedDevices
                                                                       .Where(scanner => !_busyScanners.Values.Contains(scanner))
                                                                       .ToArray();
            }
        }

        public AnnotationsResult GetAnnotations(string session, string job, string imageId)
        {
            Func<AnnotationsResult> action = () =>
                                              {
                                                  return WebToolkitManager.Instance.GetWebToolkit(session).GetAnnotations(session, job, imageId);
                                              };

            return InvokeWebToolkit(action);
        }

        public AnnotationsResult EditAnnotations(string session, string job, string imageId, AnnotationSettings settings)
        {
            Func<AnnotationsResult> action = () =>
                                              {
                                                  return WebToolkitManager.Instance.GetWebToolkit(session).EditAnnotations(session, job, imageId, settings);
                                              };

            return InvokeWebToolkit(action);
        }

        public Result SetUseThunk(string session, bool value)
        {
            Func<Result> action = () =>
                                  {
                                      return WebToolkitManager.Instance.GetWebToolkit(session).SetUseThunk(session, value);
                                  };

            return InvokeWebToolkit(action);
        }

        public UseThunkResult GetUseThunk(string session)
        {
            Func<UseThunkResult> action = () =>
                                  {
                                      return WebToolkitManager.Instance.GetWebToolkit(session).GetUseThunk(session);
                                  };

            return InvokeWebToolkit(action);
        }
    }
}
