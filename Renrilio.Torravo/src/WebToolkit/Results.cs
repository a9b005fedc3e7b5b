using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace Renrilio.Torravo.WebToolkit
{
    #region Result
    /// <summary>
    /// Web Toolkit Result with common fields .
    /// Is a parent for all other result classes 
    /// </summary>
    [DataContract]
    public class Result
    {
        /// <summary>
        /// Copies the shared fields so a derived result can take on the outcome of an existing one;
        /// a null argument throws.
        /// </summary>
        public Result(Result res)
        {
            this.SessionID = res.SessionID;
            this.Status = res.Status;
            this.StatusMessage = res.StatusMessage;
            this.Version = res.Version;
        }

        /// <summary>
        /// A new result starts as success with status 0 and no session.
        /// </summary>
        public Result()
        {
            Status = 0;
            StatusMessage = "Success";
            SessionID = null;
            // The version is the assembly holding this class, not the calling program.
            Version = GetVersion();
        }

        
        [DataMember]
        public int Status { get; set; }

        [DataMember]
        public string StatusMessage { get; set; }
        
        [DataMember]
        public string SessionID { get; set; }

        [DataMember]
        public string Version { get; set; }

        #region Overrided object methods
        /// <summary>
        /// Overrided object method
        /// returns string with this class data
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Version must be set; a null version throws here.
            string res = String.Format("Result:\n" +
                                       "Version = {0}\n" +
                                       "SessionID = {1}\n" +
                                       "Status = {2}\n" +
                                       "StatusMessage = {3}\n",
                                       Version.ToString(),
                                       string.IsNullOrEmpty(SessionID) ? string.Empty : SessionID,
                                       Status.ToString(), 
                                       StatusMessage
                                       );
            return res;
        }
        #endregion

        #region private help methods
        private string GetVersion()
        {
            Version ver = Assembly.GetExecutingAssembly().GetName().Version;
            return ver.ToString();
        }
        #endregion
    }
    #endregion
    #region StatusResult
    /// <summary>
    /// Web Toolkit Result Defines common form of StatusResult result
    /// returned by methods
    /// Is a parent class for following Result from sevral methods
    /// of Web Tool Kit:
    /// * LoadScannerResult
    /// * ScanResult
    /// * MultipageIDResult
    /// </summary>
    [DataContract]
    [KnownType(typeof(ScanResult))]
    [KnownType(typeof(MultipageIDResult))]
    [KnownType(typeof(LoadScannerResult))]
    [KnownType(typeof(ScannerListResult))]
    [KnownType(typeof(ScannerListV2Result))]
    [KnownType(typeof(PrepareUpdateResult))]
    public class StatusResult : Result
    {
        /// <summary>
        /// Leaves TokenID null and StatusCode at the enum's default.
        /// </summary>
        public StatusResult()
        {
        }
        /// <summary>
        /// Copies the base fields and then the job tracking fields.
        /// </summary>
        public StatusResult(StatusResult res)
            : base(res)
        {
            this.TokenID = res.TokenID;
            this.StatusCode = res.StatusCode;
        }
        /// <summary>
        /// TokenId of job for tracking status 
        /// of asynhroneus method evaluation
        /// </summary>
        [DataMember]
        public string TokenID { get; set; }
        /// <summary>
        /// Operation status 
        /// </summary>
        [DataMember]
        public TaskStatus StatusCode { get; set; }

        #region Overrided object methods
        /// <summary>
        /// Overrided object method
        /// returns string with this class data
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
                string res = base.ToString() +
                             String.Format("StatusResult:\n" +
                                           "TokenID = {0}\n" +
                                           "StatusCode = {1}\n",
                                            TokenID,
                                            StatusCode);
                                           

            return res;
        }
        #endregion

    }
    #endregion

    #region LoadScannerResult
    /// <summary>
    /// Result of LoadScanner Web Toolkit Method
    /// </summary>
    [DataContract]
    public class LoadScannerResult : StatusResult
    {
        /// <summary>
        /// Scanner model that is found to scan
        /// </summary>
        [DataMember]
        public string ScannerModel { get; set; }

        /// <summary>
        /// String representation of device connection.
        /// May use syntax "DriverName:PortNumber(IP-address)".
        /// </summary>
        [DataMember]
        public string DeviceConnectionName { get; set; }

        #region Overrided object methods
        /// <summary>
        /// Overrided object method
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            string res = base.ToString() +
                         String.Format("ScanResult:\n" +
                                       "ScannerModel = {0}\n" +
                                       "DeviceConnectionName = {1}\n",
                                       ScannerModel,
                                       DeviceConnectionName);
            return res;
        }
        #endregion
    }
    #endregion

    #region ScannerListResult
    /// <summary>
    /// ConnectedDevices and UndetectedDevices are plain string arrays with no fixed format;
    /// ScannerListV2Result carries the same list as typed ScannerBaseInfo records.
    /// </summary>
    [DataContract]
    public class ScannerListResult: ScannerListBaseResult
    {
        /// <summary>
        /// A list of connected scanners with their settings
        /// </summary>
        [DataMember]
        public string[] ConnectedDevices { get; set; }
        /// <summary>
        /// ConnectedDevices remark.
        /// The ConnectedDevices value may have changes in the next releases.
        /// We recommend you to start using the ScannerListV2Result instead of ScannerListResult and ScannerList instead of DeviceList.
        /// </summary>

        /// <summary>
        /// A list of detected but non-initialized scanners
        /// </summary>
        [DataMember]
        public string[] UndetectedDevices { get; set; }

        #region Overrided object methods
        /// <summary>
        /// Overrided object method
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Arrays are formatted by their type name, so this output shows no device names.
            string res = base.ToString() +
                         String.Format("ScannerListResult:\n" +
                                       "Connected = {0}\n" +
                                       "Undetected = {1}\n",
                                        ConnectedDevices,
                                        UndetectedDevices);
            return res;
        }
        #endregion
    }
    #endregion

    #region ScannerBaseInfo

    /// <summary>
    /// Базовая информация о сканере
    /// </summary>
    [DataContract]
    public class ScannerBaseInfo
    {
        /// <summary>
        /// Имя(идентификатор) сканера
        /// </summary>
        [DataMember]
        public string ScannerName { get; set; }

        /// <summary>
        /// Рабочий режим сканера
        /// </summary>
        [DataMember]
        public bool ProductionMode { get; set; }

        /// <summary>
        /// Состояние подключения
        /// </summary>
        [DataMember]
        public bool Connected { get; set; }

        #region Overrided object methods

        /// <summary>
        /// Starts with base.ToString(), which for this class gives only the type name.
        /// </summary>
        public override string ToString()
        {
            string res = base.ToString() +
                         String.Format("ScannerInfo:\n" +
                                       "ScannerName = {0}\n" +
                                       "ProductionMode = {1}\n" +
                                       "Connected = {2}", ScannerName, 
                                                           ProductionMode, 
                                                           Connected);
            return res;
        }
        #endregion
    }
    #endregion

    #region ScannerListV2Result
    /// <summary>
    /// Список устройств подключенных к текущему рабочему месту
    /// </summary>
    [DataContract]
    public class ScannerListV2Result : ScannerListBaseResult
    {
        /// <summary>
        /// Массив, описывающий сканеры
        /// </summary>
        [DataMember]
        public ScannerBaseInfo[] Scanners { get; set; }

        #region Overrided object methods

        public override string ToString()
        {
            // The cast makes Scanners a single format argument instead of the params array, so the
            // format does not misread the elements.
            string res = base.ToString() + String.Format("ScannerListV2Result:\n" +
                                                         "Scanners = {0}\n", (object)Scanners);
            return res;
        }
        #endregion
    }
    #endregion

    #region ScannerListBaseResult

    /// <summary>
    /// Base list scanners class
    /// </summary>
    [DataContract]
    public abstract class ScannerListBaseResult : StatusResult
    {
    }
    #endregion

    #region ScanResult
    /// <summary>
    /// Result of Scanning.
    /// </summary>
    [DataContract]
    public class ScanResult : StatusResult
    {
        /// <summary>
        /// Id of Job
        /// </summary>
        [DataMember]
        public string ScanJobID { get; set; }
        /// <summary>
        /// Count of succesfull scanned images
        /// </summary>
        [DataMember]
        public int NumberOfScannedImages { get; set; }

        #region Overrided object methods
        /// <summary>
        /// Overrided object method
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            string res = base.ToString() +
                         String.Format("ScanResult:\n" +
                                       "ScanJobID = {0}\n" +
                                       "NumberOfScannedImages = {1}\n",
                                       ScanJobID,
                                       NumberOfScannedImages);
            return res;
        }
        #endregion

    }
    #endregion

    #region SettingStringResult
    /// <summary>
    /// Result of SettingString method
    /// </summary>
    [DataContract]
    public class SettingStringResult : Result
    {
        /// <summary>
        /// Json formated string
        ///{
        ///    “Kind” : “Tag|TagGroup|TagSection”,	//Kind of TagInfo object
        ///    “TagID” : ID,				//ID of TagInfo object
        ///    “TagType” : “Integer|Rational|Logical|String|Document”,	//Type of TagInfo
        ///    “Content” :
        ///    {
        ///	   <“Kind” : “Tag|TagGroup|TagSection”,	//recursive description>
        ///    }*
        ///    “Choices” :
        ///    {
        ///	   “ChoiceKind” : “Single | Discrete | BoundRange | ReadOnly | None”	//Type of Choices
        ///	   “MinValue” : min,                   //Integer choice with bounds
        ///	   “MaxValue” : max,
        ///	   “MinDenominator” : min,             //Denominator choices if TagType == Rational
        ///	   “MaxDenominator” : max,
        ///	   “ValueList” : [property, property,...],       //All other kind of choices
        ///	   “DenominatorList” : [num, num, ...]	//numbers only – denominators for “on the fly” compiling
        ///    }
        ///}
        /// </summary>
        [DataMember]
        public string SettingString { get; set; }

    }
    #endregion

    #region TagChoices
    /// <summary>
    /// Tag choices structure
    /// Returned with the TagResult structure
    /// </summary>
    [DataContract]
    public class TagChoices
    {
        /// <summary>
        /// What the ChoiceXXX parameters mean. For example, may be:
        /// ChoiceKind.Single - referred as StringList array parameter,
        /// ChoiceKind.Discrete - referred as IntegerList or RationalDenominatorList parameters
        /// </summary>
        [DataMember]
        public ChoiceKind ChoiceKind { get; set; }

        public TagChoices()
        {
            ChoiceKind = ChoiceKind.None;	
        }

        [DataMember]
        public string[] StringList { get; set; }

        [DataMember]
        public int[] IntegerList { get; set; }

        [DataMember]
        public int[] RationalDenominatorList { get; set; }

        [DataMember]
        public int MinValue { get; set; }

        [DataMember]
        public int MaxValue { get; set; }

        [DataMember]
        public int StepValue { get; set; }

        [DataMember]
        public int MinDenominatorValue { get; set; }

        [DataMember]
        public int MaxDenominatorValue { get; set; }

        [DataMember]
        public int StepDenominatorValue { get; set; }

        /// <summary>
        /// Arrays appear by type name only; which fields matter depends on ChoiceKind.
        /// </summary>
        public override string ToString()
        {
            return String.Format("TagChoices:\n" +
                   "ChoiceKind={0}\n" +
                   "StringList={1}\n" +
                   "IntegerList={2}\n" +
                   "RationalDenominatorList={3}\n" +
                   "MinValue={4}\n" +
                   "MaxValue={5}\n" +
                   "StepValue={6}\n" +
                   "MinDenominatorValue={7}\n" +
                   "MaxDenominatorValue={8}\n" +
                   "StepDenominatorValue={9}\n",
                    ChoiceKind,
                    StringList,
                    IntegerList,
                    RationalDenominatorList,
                    MinValue,
                    MaxValue,
                    StepValue,
                    MinDenominatorValue,
                    MaxDenominatorValue,
                    StepDenominatorValue);
        }

    }
    #endregion

    #region TagValue
    /// <summary>
    /// Tag Value structure
    /// Returned with the TagResult structure
    /// </summary>
    [DataContract]
    public class TagValue
    {
        [DataMember]
        public string StringValue { get; set; } 
        [DataMember]
        public int IntegerValue { get; set; } 
        [DataMember]
        public int DenominatorValue { get; set; }
        public override string ToString()
        {
            return String.Format("TagValue:\n" +
                                 "StringValue={0}\n" +
                                 "IntegerValue={1}\n" +
                                 "DenominatorValue={2}\n",
                StringValue,
                IntegerValue,
                DenominatorValue);
        }
    }
    #endregion

    #region TagResult
    [DataContract]
    public class TagResult : Result
    {
        /// <summary>
        /// Tag ID
        /// </summary>
        [DataMember]
        public int TagID { get; set; } //ID

        /// <summary>
        /// TagType of this taginfo
        /// </summary>
        [DataMember]
        public TagType TagType { get; set; } //Type of

        /// <summary>
        /// Tag current value 
        /// </summary>
        [DataMember]
        public TagValue Value { get; set; }

        /// <summary>
        /// Tag choices
        /// </summary>
        [DataMember]
        public TagChoices Choices { get; set; }

        /// <summary>
        /// Value and Choices add their own lines; when either is null its part is empty.
        /// </summary>
        public override string ToString()
        {
            return base.ToString() + 
                   String.Format("TagResult:\n" +
                                 "TagID={0}\n" +
                                 "TagType={1}\n"+
                                 "{2}" +
                                 "{3}" ,
                                 TagID,
                                 TagType,
                                 Value,
                                 Choices);

        }
    }
    #endregion

    #region ImageStringResult
    /// <summary>
    /// Результат выполнения метода WriteImageToString
    /// </summary>
    [DataContract]
    public class ImageStringResult : Result
    {
        /// <summary>
        /// Идентификатор изображения
        /// </summary>
        [DataMember]
        public string ImageID { get; set; }

        /// <summary>
        /// Формат, в котором вернулось изображение
        /// </summary>
        [DataMember]
        public DataEncoding DataEncoding { get; set; }

        /// <summary>
        /// Изображение
        /// </summary>
        [DataMember]
        public string Data { get; set; }
    }
    #endregion

    #region MultipageIDResult
    /// <summary>
    /// Результат создания многостраничного изображения.
    /// Наследуется от StatusResult.
    /// </summary>
    [DataContract]
    public class MultipageIDResult : StatusResult
    {
        /// <summary>
        /// Идентификатор конечного envelope (тот же, что и у исходных).
        /// </summary>
        [DataMember]
        public string ImageID { get; set; }

        /// <summary>
        /// Тип конечного envelope (тот же, что и у исходных).
        /// </summary>
        [DataMember]
        public FileType FileType { get; set; }

        /// <summary>
        /// Размер конечного envelope в байтах.
        /// </summary>
        [DataMember]
        public long FileSize { get; set; }

        /// <summary>
        /// Количество страниц в конечном envelope (итоговое).
        /// </summary>
        [DataMember]
        public int NumberOfPages { get; set; }

        /// <summary>
        /// Количество страниц в конечном envelope (промежуточное значение).
        /// Если все в порядке - равно NumberOfPages.
        /// </summary>
        [DataMember]
        public int NumberOfProcessedPages { get; set; }
    }
    #endregion
    
    #region Barcode
    /// <summary>
    /// Структура, описывающая один штрихкод
    /// </summary>
    [DataContract]
    public class Barcode
    {
        /// <summary>
        /// Тип штрихкода
        /// </summary>
        [DataMember]
        public PixBarcodeType Type { get; set; }

        /// <summary>
        /// Текст штрихкода, в кодировке: UTF-8
        /// </summary>
        [DataMember]
        public string Text { get; set; }

        /// <summary>
        /// Координата левого верхнего угла штрихкода (по оси X)
        /// </summary>
        [DataMember]
        public int PosX { get; set; }

        /// <summary>
        /// Координата левого верхнего угла штрихкода (по оси Y)
        /// </summary>
        [DataMember]
        public int PosY { get; set; }

        /// <summary>
        /// Ширина штрихкода
        /// </summary>
        [DataMember]
        public int Width { get; set; }

        /// <summary>
        /// Высота штрихкода
        /// </summary>
        [DataMember]
        public int Height { get; set; }

        /// <summary>
        /// Ориентация штрихкода
        /// </summary>
        [DataMember]
        public PixOrientation Orientation { get; set; }

        #region Overrided object methods
        /// <summary>
        /// Overrided object method
        /// returns string with this class data
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            string res = String.Format("Barcode:\n" +
                                       "Type = {0},\n" +
                                       "Text = {1},\n" +
                                       "PosX = {2},\n" +
                                       "PosY = {3},\n" +
                                       "Width = {4},\n" +
                                       "Height = {5},\n" +
                                       "Orientation = {6},\n",
                            Type.ToString(),
                            Text,
                            PosX,
                            PosY,
                            Width,
                            Height,
                            Orientation);
            return res;
        }
        #endregion
    }
    #endregion

    #region EndorserInformation
    /// <summary>
    /// Класс содержит информацию, которую необходимо наносить в данную 
    /// потоковую стадию (имя файла, дату, и т.п.)
    /// </summary>
    [DataContract]
    public class EndorserInformation
    {
        /// <summary>
        /// Идентификатор 
        /// </summary>
        [DataMember]
        public int ID { get; set; }

        /// <summary>
        /// Строка, которая была нанесена на изображение
        /// </summary>
        [DataMember]
        public string LastEndorserString { get; set; }

        #region Overrided object methods

        /// <summary>
        /// Overrided object method
        /// returns string with this class data
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            string res = String.Format("Endorser:\n" +
                                       "ID = {0}, " +
                                       "LastEndorserString = {1}\n",
                                       ID,
                                       LastEndorserString);
            return res;
        }
        #endregion
    }
    #endregion

    #region Metadata
    /// <summary>
    /// Структура с метаданными изображения
    /// </summary>
    [DataContract]
    public class MetaData
    {
        /// <summary>
        /// Список штрихкодов
        /// </summary>
        [DataMember]
        public Barcode[] Barcodes { get; set; }

        [DataMember]
        public bool HardwareJobSeparator { get; set; }

        [DataMember]
        public EndorserInformation[] EndorserStrings { get; set; }

        /// <summary>
        /// Sheet number, indicates how many sheets have been scanned.
        /// </summary>
        [DataMember]
        public int SheetNumber { get; set; }

        /// <summary>
        /// Page side that has been acquired 
        /// </summary>
        [DataMember]
        public PixPageSide PageSide { get; set; }

        [DataMember]
        public int StreamID { get; set; }

        /// <summary>
        /// Supported only for Canon imageFORMULA_DR-M140.
        /// </summary>
        [DataMember]
        public bool BlankPage { get; set; }

        #region Overrided object methods
        /// <summary>
        /// Overrided object method
        /// returns string with this class data
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            string barcodes = string.Empty;
           
            // Barcodes and EndorserStrings may be null (no endorser list, or none deserialized).
            foreach (var barcode in Barcodes ?? new Barcode[0])
            {
                barcodes += barcode.ToString();
                barcodes += "\n";
            }
            
            string endorsers = string.Empty;
            foreach (var endorser in EndorserStrings ?? new EndorserInformation[0])
            {
                endorsers += endorser;
                endorsers += "\n";
            }

            // SheetNumber, StreamID and BlankPage are not printed.
            string res = String.Format("MetaData:\n" +
                                       "Barcodes = {0}\n" +
                                       "HardwareJobSeparator = {1}\n" +
                                       "EndorserStrings = {2}\n" +
                                       "PageSide = {3}\n",
                                       barcodes,
                                       HardwareJobSeparator,
                                       endorsers,
                                       PageSide);
            return res;
        }
        #endregion
    }
    #endregion

    #region ColorFormat
    /// <summary>
    /// Структура с описанием цвета
    /// </summary>
    [DataContract]
    public class ColorFormat
    {
        [DataMember]
        public PixPhotometric Photometric { get; set; }

        [DataMember]
        public int SamplesPerPixel { get; set; }

        [DataMember]
        public int BitsPerSample { get; set; }

        #region Overrided object methods
        /// <summary>
        /// Overrided object method
        /// returns string with this class data
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            string res = String.Format("ColorFormat:\n" +
                                       "SamplesPerPixel={0}\n" +
                                       "BitsPerSample={1}\n" +
                                       "Photometric={2}\n",
                                       SamplesPerPixel,
                                       BitsPerSample,
                                       Photometric);
            return res;
        }
        #endregion
    }
    #endregion

    #region ImageInfo
    /// <summary>
    /// Структура с информацией о конкретном изображении
    /// </summary>
    [DataContract]
    public class ImageInfo
    {
        /// <summary>
        /// Цвет изображения
        /// </summary>
        [DataMember]
        public ColorFormat ColorFormat { get; set; }

        /// <summary>
        /// Ширина изображения (int)
        /// </summary>
        [DataMember]
        public int Width { get; set; }

        /// <summary>
        /// Высота изображения (int)
        /// </summary>
        [DataMember]
        public int Height { get; set; }

        /// <summary>
        /// Горизонтальное разрешение (double)
        /// </summary>
        [DataMember]
        public double XResolution { get; set; }

        /// <summary>
        /// Вертикальное разрешение (double)
        /// </summary>
        [DataMember]
        public double YResolution { get; set; }

        /// <summary>
        /// Сжатие (Renrilio.Torravo.WebToolkit.ImageCompression)
        /// </summary>
        [DataMember]
        public ImageCompression Compression { get; set; }

        [DataMember]
        public FileType FileType { get; set; }

        #region Overrided object methods
        /// <summary>
        /// Overrided object method
        /// returns string with this class data
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // FileType is not printed; a null ColorFormat prints as empty.
            string res = String.Format("ImageInfo:\n" +
                                       "ColorFormat = {0}\n" +
                                       "Width = {1}\n" +
                                       "Height = {2}\n" +
                                       "XResolution = {3}\n" +
                                       "YResolution = {4}\n" +
                                       "Compression = {5}\n",
                                        ColorFormat,
                                        Width,
                                        Height,
                                        XResolution,
                                        YResolution,
                                        Compression);
            return res;
        }
        #endregion
    }
    #endregion

    #region CloneImageResult
    /// <summary>
    /// Результат вызова метода CloneImage
    /// </summary>
    [DataContract]
    public class CloneImageResult : Result
    {
        [DataMember]
        public string Target { get; set; }
    }
    #endregion

    #region ImageIDResult
    /// <summary>
    /// Результат вызова метода WriteImageToFile или WriteImageToNetwork
    /// </summary>
    [DataContract]
    public class ImageIDResult : Result
    {
        /// <summary>
        /// Номер отсканированного изображения, начиная с 0
        /// </summary>
        [DataMember]
        public int ImageNumber { get; set; }

        /// <summary>
        /// Размер отсканированного изображения
        /// </summary>
        [DataMember]
        public long ImageSize { get; set; }

        /// <summary>
        /// Идентификатор записанного изображения
        /// </summary>
        [DataMember]
        public string ImageID { get; set; }

        /// <summary>
        /// Окончательный набор штриходов, разделитель заданий и т.д.
        /// </summary>
        [DataMember]
        public MetaData MetaData { get; set; }

        /// <summary>
        /// Информация об обработанном 
        /// </summary>
        [DataMember]
        public ImageInfo ImageInfo { get; set; }

        /// <summary>
        /// AnnotationItemSettings
        /// </summary>
        [DataMember]
        public AnnotationItemSettings[] Annotations { get; set; }

        #region Overrided object methods
        /// <summary>
        /// Overrided object method
        /// returns string with this class data
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Nested MetaData and ImageInfo print through their own ToString.
            return base.ToString() +
                         String.Format("ImageIDResult:\n" +
                                       "ImageNumber = {0}\n" +
                                       "ImageSize = {1}\n" +
                                       "ImageID = {2}\n" +
                                       "MetaData = {3}\n" +
                                       "ImageInfo = {4}\n",
                                       ImageNumber,
                                       ImageSize,
                                       ImageID,
                                       this.MetaData,
                                       this.ImageInfo);
        }
        #endregion
    }
    #endregion

}
