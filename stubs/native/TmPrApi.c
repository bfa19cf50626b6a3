/*
 * Stand-in for TmPrApi.dll, the native product-registration (licence) library that 027 TmPRWrapper calls
 * through P/Invoke (mapped here by Mono's <dllmap> in AlmeZo.CALLEDOR.dll.config). The licence algorithm and
 * profile format are the vendor's and are not here: this stand-in always refuses. Every call returns a
 * non-zero error and fills nothing, so no licence profile ever decodes and no activation code is ever valid.
 */
#define PR_E_NOT_LICENSED 1

int PR_generateServerContent(void *content, unsigned char *raw) { return PR_E_NOT_LICENSED; }
int PR_EncodeUniqueDeviceID(unsigned char *udi, int udi_len, char *readable) { return PR_E_NOT_LICENSED; }
int PR_decomposeActivationCode(const char *ac, void *decomposed) { return PR_E_NOT_LICENSED; }
int PR_getLicenseInfo(void *profile, void *info) { return PR_E_NOT_LICENSED; }
int PR_getLicenseStatus(void *profile, int *status) { return PR_E_NOT_LICENSED; }
int PR_composeAcDash(const char *ac, char *dashed) { return PR_E_NOT_LICENSED; }
int PR_removeAcDash(const char *dashed, char *ac) { return PR_E_NOT_LICENSED; }
int PR_getNumberOfDaysBeforeExpired(void *profile, int *days) { return PR_E_NOT_LICENSED; }
