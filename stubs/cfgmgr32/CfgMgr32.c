/* Stand-in for Windows' CfgMgr32.dll (the PnP configuration manager, which Mono's machines do not have), built
   off Windows into the program's folder as libCfgMgr32.so: the five functions TvTunerDriverRemoval imports,
   each answering CR_SUCCESS for a device node with no pending restart and no problem code. */
#include <stdint.h>

#define CR_SUCCESS 0u

uint32_t CM_Locate_DevNodeW(uint32_t *devInst, const uint16_t *deviceId, uint32_t flags)
{
    *devInst = 1;
    return CR_SUCCESS;
}

uint32_t CM_Get_Parent(uint32_t *parent, uint32_t devInst, uint32_t flags)
{
    *parent = devInst + 1;
    return CR_SUCCESS;
}

uint32_t CM_Query_And_Remove_SubTreeW(uint32_t devInst, int32_t *vetoType, uint16_t *vetoName, int32_t nameLength, uint32_t flags)
{
    *vetoType = 0;
    if (vetoName && nameLength > 0) vetoName[0] = 0;
    return CR_SUCCESS;
}

uint32_t CM_Reenumerate_DevNode(uint32_t devInst, uint32_t flags)
{
    return CR_SUCCESS;
}

uint32_t CM_Get_DevNode_Status(uint32_t *status, uint32_t *problem, uint32_t devInst, uint32_t flags)
{
    *status = 0;
    *problem = 0;
    return CR_SUCCESS;
}
