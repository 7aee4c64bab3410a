/*
 * Stand-in for the Windows kernel32.dll activation-context functions (CreateActCtxW,
 * ActivateActCtx, DeactivateActCtx) that MeasPoints' CimActivationContext P/Invokes. Under Mono on
 * Linux, MeasPoints.dll.config maps kernel32.dll to this library. There are no activation contexts
 * here: creation hands out a fixed handle, activation a fresh cookie.
 */
#include <stdint.h>

static uintptr_t last_cookie;

void *CreateActCtxW(const void *actctx)
{
    (void)actctx;
    return (void *)1;
}

int ActivateActCtx(void *context, uintptr_t *cookie)
{
    (void)context;
    *cookie = ++last_cookie;
    return 1;
}

int DeactivateActCtx(uint32_t flags, uintptr_t cookie)
{
    (void)flags;
    (void)cookie;
    return 1;
}
