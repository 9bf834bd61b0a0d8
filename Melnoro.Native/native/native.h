/* Shared declarations of the native library under Melnoro.Native. */
#ifndef MELNORO_NATIVE_H
#define MELNORO_NATIVE_H

#include <stdint.h>

#ifdef _WIN32
#define EXPORT __declspec(dllexport)
#else
#define EXPORT __attribute__((visibility("default")))
#endif

#endif
