using System;
using System.Runtime.InteropServices;

namespace Obrabex.SystemTray.Com
{
    /// <summary>
    /// Values are set explicitly because COM callers pass the numbers, not the names, so keep them
    /// fixed when adding members.
    /// </summary>
    [ComVisible( true ) ]
    public enum ApplicationType
    {
        /// <summary>
        /// Unknown
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Outlook Encrypt button
        /// </summary>
        Email = 1,

        /// <summary>
        /// Force email to be secured with Switch
        /// </summary>
        EmailForceEncryption = 2
    } ;


    /// <summary>
    /// Each value is its own bit so outcomes combine, e.g. Created | Registered = 6. Test bits with
    /// &amp;, since HasFlag(None) is always true.
    /// </summary>
    [ ComVisible( true ) ]
    [ Flags ]
    public enum CreateResult
    {
        /// <summary>
        /// No processing was carried out
        /// </summary>
        None = 0,

        /// <summary>
        /// The package did not need to be created e.g. email with attachment supplied and not using outlook plugin
        /// </summary>
        NoOperation = 1,

        Created = 2,

        /// <summary>
        /// The package has been registered with the server
        /// </summary>
        Registered = 4,

        /// <summary>
        /// The package was deleted after use
        /// </summary>
        Deleted = 8,

        /// <summary>
        /// The package creation was cancelled
        /// </summary>
        Cancelled = 16
    }


    /// <summary>
    /// The Guid is the interface id COM clients bind to. For a dual interface the member order
    /// fixes the vtable slots, so add members only at the end.
    /// </summary>
    [ Guid( "6F1ECCE7-BD93-4fed-AF89-DF36EEB65991" ), InterfaceType( ComInterfaceType.InterfaceIsDual ) ]
    [ ComVisible( true ) ]
    public interface IPackageExtractor
    {
        /// <summary>
        /// Extracts the open package to the specified destination directory
        /// </summary>
        /// <param name="destDir">Directory to extract to</param>
        /// <returns>True if successful</returns>
        bool ExtractPackage( string destDir );

        /// <summary>
        /// ExtractPackage acts on the package opened here, so call this first and go on only when
        /// it returns Ok.
        /// </summary>
        OpenPackageResult OpenPackage( string packagePath );

        void ViewPackage( string packagePath, bool deleteOnClose );
        void Close();
        bool HasRestriction( string restriction );
        string GetPackageLabel();
        string GetCreatedBy();
        string GetDescription();
        Int64 GetFolderCount();
        Int64 GetFileCount();
        Int64 GetSizeBytes();
        string GetLastError();
        void SetParentHwnd( IntPtr hwnd );
    }

    /// <summary>
    /// The same binding rules as IPackageExtractor apply: keep the Guid and only append members.
    /// COM has no overloading, so the two PreparePackage overloads are exported under distinct
    /// names.
    /// </summary>
    [ Guid( "1E3D7833-ED81-4481-B2EB-044BF4DB0072" ),
    InterfaceType( ComInterfaceType.InterfaceIsDual ) ]
    [ ComVisible( true ) ]
    public interface ISwitchPackage
    {
        void AddRecipient( string emailAddress, string displayName );
        void RemoveRecipient( string emailAddress );
        void ClearRecipients();
        void AddTag( string tag );
        void RemoveTag( string tag );
        void ClearTags();
        void AddFile( string fileName );
        void ClearFiles();
        void RemoveFile( string fileName );
        void SetDescription( string description );
        void SetRestrictions( string restrictions );
        void SetSubject( string subject );
        void SetSecurityLabel( string id, string name );
        void SetEmailBody( string body );
        string GetDescription();
        string GetRestrictions();
        string GetPackageId();
        string GetContainerPath();
        string GetDemType();
        string GetHtmlHeaderText();
        string GetPlainTextHeaderText();
        string GetBccRecipientList();

        /// <summary>
        /// Shows a dialog to allow the user to create their transfer
        /// </summary>
        /// <param name="applicationType">The application requesting securing</param>
        /// <param name="parentHwnd">Parent window handle</param>
        /// <returns></returns>
        PrepareResult PreparePackage(
            ApplicationType applicationType,
            IntPtr parentHwnd
            );

        /// <summary>
        /// Shows a dialog to allow user to create their transfer
        /// </summary>
        /// <param name="applicationType">The application requesting securing</param>
        /// <param name="parentHwnd">Parent window handle</param>
        /// <param name="showClassifications">Whether to show the classifications selector</param>
        /// <returns></returns>
        PrepareResult PreparePackage(
            ApplicationType applicationType,
            IntPtr parentHwnd,
            bool showClassifications
            );

        /// <summary>
        /// Creates secure container and returns path of package
        /// </summary>
        /// <param name="packagePath">Returns the path of the package</param>
        /// <returns></returns>
        CreateResult CreatePackage(
            ApplicationType application,
            string packagePath,
            IntPtr parentHwnd
            );

        /// <summary>
        /// Takes a package id, whereas IPackageExtractor.OpenPackage takes a file path.
        /// </summary>
        void OpenPackage( string packageId );
        bool Register();
        string GetLastError();
    }

    [ Guid( "2C61C118-A53E-4b98-B700-8068997A6F4E" ),
    InterfaceType( ComInterfaceType.InterfaceIsDual ) ]
    [ ComVisible( true ) ]
    public interface ISwitchCreator
    {
        string GetRestrictions( string previousRestrictions, IntPtr parentWnd );
        string GetRestrictionHeader( string restrictions );
        string GetSwitchUserId();
        bool IsPackageOwner( string fileName );
        /// <summary>
        /// Overloads the name above, so COM sees this one under a different name.
        /// </summary>
        bool IsPackageOwner( string serverName, string mediaId, string organisationId );
        /// <summary>
        /// Labels are read by index, and GetSecurityLabelCount gives how many there are.
        /// </summary>
        Int32 GetSecurityLabelCount();
        string GetSecurityLabelDefaultLabelId();
        string GetSecurityLabelId(Int32 index);
        string GetSecurityLabelName(Int32 index);
        string GetSecurityLabelIcon(Int32 index);
        string GetSecurityLabelIconSmall(Int32 index);
        string GetSecurityLabelDescription(Int32 index);
        bool HasEmailDem();
        string GetApplicationPath();
        bool IsUserSignedIn();
        bool SignInUser(string userId, IntPtr hWnd, bool anonymousSend);
    }

    /// <summary>
    /// The implicit values Ok = 0, Cancelled = 1 and Failed = 2 reach COM callers as numbers, so
    /// append new members rather than inserting them.
    /// </summary>
    [ ComVisible( true ) ]
    public enum PrepareResult
    {
        /// <summary>
        /// The package has been prepared for creation
        /// </summary>
        Ok,

        /// <summary>
        /// The preparation process was cancelled
        /// </summary>
        Cancelled,

        /// <summary>
        /// An error occurred
        /// </summary>
        Failed
    }


    /// <summary>
    /// Ok = 0, AccessDenied = 1, Failed = 2, Cancelled = 3. These are not flags, so compare values
    /// rather than combining them.
    /// </summary>
    [ ComVisible( true ) ]
    public enum OpenPackageResult
    {
        /// <summary>
        /// Package opened ok
        /// </summary>
        Ok,

        /// <summary>
        /// Access was denied by container permissions
        /// </summary>
        AccessDenied,

        /// <summary>
        /// An unspecified error occurred
        /// </summary>
        Failed,

        /// <summary>
        /// The user cancelled the open
        /// </summary>
        Cancelled
    };
}
