#define APP_TITLE "NetworkDriveMapper"
#define APP_REVISION "V1.000"
