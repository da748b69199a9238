/* Stand-in for pemheart.dll (see pemheart.c): XML signatures. */
#include "pemheart.h"

int xml_unprotect(Ctx *ctx, const unsigned char *in, long len, MsgInfo *mi, unsigned char **content, long *content_len)
{
    (void)ctx; (void)in; (void)len; (void)mi; (void)content; (void)content_len;
    return EPEM_INV_PEM_MSG;
}
