/* Stand-in for advapi32's security descriptor calls. The stand-in's named objects are open to every
 * local user (mode 0666) and no DACL is applied to them, so both calls succeed untouched. */
#include "w32standin.h"

WINAPI BOOL InitializeSecurityDescriptor(void *pSecurityDescriptor, DWORD dwRevision)
{
	return TRUE;
}

WINAPI BOOL SetSecurityDescriptorDacl(void *pSecurityDescriptor, BOOL bDaclPresent, void *pDacl, BOOL bDaclDefaulted)
{
	return TRUE;
}
